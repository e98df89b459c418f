/* Stand-in for a PJL printer's answers: see pjl.h. */
#include "pjl.h"

#include <stdio.h>
#include <stdlib.h>
#include <string.h>

static const char UEL[] = "\x1B%-12345X";

void pjl_init(pjl_device *d, const char *dir)
{
    memset(d, 0, sizeof(*d));
    snprintf(d->dir, sizeof(d->dir), "%s", dir);
}

void pjl_free(pjl_device *d)
{
    free(d->reply);
    d->reply = NULL;
    d->nreply = 0;
}

char *pjl_file(const char *dir, const char *name, size_t *len)
{
    char path[1200];
    snprintf(path, sizeof(path), "%s/%s", dir, name);
    FILE *f = fopen(path, "rb");
    if (!f)
    {
        return NULL;
    }
    size_t cap = 4096, n = 0, r;
    char *data = malloc(cap + 1);
    while ((r = fread(data + n, 1, cap - n, f)) > 0)
    {
        n += r;
        if (n == cap)
        {
            cap *= 2;
            data = realloc(data, cap + 1);
        }
    }
    fclose(f);
    data[n] = 0;
    if (len)
    {
        *len = n;
    }
    return data;
}

static void reply(pjl_device *d, const char *s, size_t n)
{
    d->reply = realloc(d->reply, d->nreply + n);
    memcpy(d->reply + d->nreply, s, n);
    d->nreply += n;
}

static void replys(pjl_device *d, const char *s)
{
    reply(d, s, strlen(s));
}

/* The text of a file up to its first line end. */
static char *first_line(const char *dir, const char *name)
{
    char *s = pjl_file(dir, name, NULL);
    if (!s)
    {
        return strdup("");
    }
    s[strcspn(s, "\r\n")] = 0;
    return s;
}

/* The hex value of NAME=H... in the command, or -1. */
static long hex_arg(const char *cmd, const char *name)
{
    const char *p = strstr(cmd, name);
    if (!p || p[strlen(name)] != 'H')
    {
        return -1;
    }
    return strtol(p + strlen(name) + 1, NULL, 16);
}

static void okidump(pjl_device *d, const char *cmd)
{
    long address = hex_arg(cmd, "ADDRESS=");
    long size = hex_arg(cmd, "SIZE=");
    int shorts = strstr(cmd, "TYPE=ASCIISHORT") != NULL;
    if (!strstr(cmd, "LOCATION=PUEEP") || address < 0 || size < 0 || (!shorts && !strstr(cmd, "TYPE=ASCIIBYTE")))
    {
        return;
    }
    size_t n = 0;
    char *eeprom = pjl_file(d->dir, "eeprom", &n);
    replys(d, cmd);
    replys(d, "\r\n");
    char hex[8];
    for (long i = address; i < address + size && i < (long)n; i++)
    {
        /* Bytes stand apart; shorts join two bytes. */
        int apart = i > address && (!shorts || (i - address) % 2 == 0);
        snprintf(hex, sizeof(hex), "%s%02X", apart ? " " : "", (unsigned char)eeprom[i]);
        replys(d, hex);
    }
    replys(d, "\r\n\f");
    free(eeprom);
}

static void command(pjl_device *d, char *cmd)
{
    if (strcmp(cmd, "@PJL INFO ID") == 0)
    {
        char *id = first_line(d->dir, "deviceid");
        char *mdl = strstr(id, "MDL:");
        mdl = mdl ? mdl + 4 : id + strlen(id);
        mdl[strcspn(mdl, ";")] = 0;
        replys(d, cmd);
        replys(d, "\r\n\"");
        replys(d, mdl);
        replys(d, "\"\r\n\f");
        free(id);
    }
    else if (strcmp(cmd, "@PJL INFO STATUS") == 0)
    {
        char *status = first_line(d->dir, "status");
        replys(d, cmd);
        replys(d, "\r\nCODE=10001\r\nDISPLAY=\"");
        replys(d, status);
        replys(d, "\"\r\nONLINE=TRUE\r\n\f");
        free(status);
    }
    else if (strncmp(cmd, "@PJL OKIDUMP ", 13) == 0)
    {
        okidump(d, cmd);
    }
}

static void end_line(pjl_device *d)
{
    d->line[d->nline] = 0;
    if (d->nline > 0 && d->line[d->nline - 1] == '\r')
    {
        d->line[d->nline - 1] = 0;
    }
    d->nline = 0;
    command(d, d->line);
}

void pjl_write(pjl_device *d, const unsigned char *data, size_t n)
{
    char path[1200];
    snprintf(path, sizeof(path), "%s/received", d->dir);
    FILE *f = fopen(path, "ab");
    if (f)
    {
        fwrite(data, 1, n, f);
        fclose(f);
    }
    size_t nuel = strlen(UEL);
    for (size_t i = 0; i < n; i++)
    {
        if (data[i] == '\n')
        {
            end_line(d);
            continue;
        }
        /* A line longer than the buffer is not a command: it is dropped. */
        if (d->nline == sizeof(d->line) - 1)
        {
            d->nline = 0;
        }
        d->line[d->nline++] = data[i];
        /* A UEL escape ends the line before it. */
        if (d->nline >= nuel && memcmp(d->line + d->nline - nuel, UEL, nuel) == 0)
        {
            d->nline -= nuel;
            end_line(d);
        }
    }
}

size_t pjl_read(pjl_device *d, unsigned char *buf, size_t size)
{
    size_t n = d->nreply < size ? d->nreply : size;
    if (n == 0)
    {
        return 0;
    }
    memcpy(buf, d->reply, n);
    memmove(d->reply, d->reply + n, d->nreply - n);
    d->nreply -= n;
    return n;
}
