/* Stand-in for a PJL printer, shared by the USB device stand-in (libWinIoLib.so) and the TCP
 * printer stand-in (printer). A device is a folder: deviceid, status, eeprom, queues, busy, and
 * received, to which every byte written to the device is appended. */
#ifndef PJL_H
#define PJL_H

#include <stddef.h>

typedef struct
{
    char dir[1024];
    /* The command line being received, without UEL escapes. */
    char line[4096];
    size_t nline;
    /* Replies not yet read. */
    char *reply;
    size_t nreply;
} pjl_device;

void pjl_init(pjl_device *d, const char *dir);
void pjl_free(pjl_device *d);
/* Appends the bytes to received and answers each @PJL query into the reply buffer. */
void pjl_write(pjl_device *d, const unsigned char *data, size_t n);
/* Moves up to size reply bytes into buf; 0 when no reply is waiting. */
size_t pjl_read(pjl_device *d, unsigned char *buf, size_t size);
/* The whole file of the device folder, NUL-terminated, malloc'd; NULL when it is missing. */
char *pjl_file(const char *dir, const char *name, size_t *len);

#endif
