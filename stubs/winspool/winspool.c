/*
 * A stand-in for the Windows print spooler (winspool.drv) on Linux, for the desktop shell running
 * under Mono. It is not the spooler: it has the few calls Printing.cs makes (OpenPrinter,
 * ClosePrinter, GetPrinter level 2, StartDocPrinter, StartPagePrinter, WritePrinter,
 * EndPagePrinter, EndDocPrinter) and keeps its printers in a folder:
 *
 *   $BRIRIVEX_WINSPOOL_DIR (default /tmp/winspool)/NAME/        the printer NAME is installed
 *   .../NAME/status    optional, "STATUS [ATTRIBUTES [PORT]]": PRINTER_INFO_2's Status and
 *                      Attributes bits (e.g. 0x10 = out of paper) and port name; none = ready
 *   .../NAME/N-DOC.TYPE  each spooled job N, named DOC, of data type TYPE (e.g. 1-Receipt.RAW),
 *                      holding the bytes written to it
 *
 * Built as libwinspool.drv.so, the name Mono tries for DllImport("winspool.drv"); Mono finds it
 * in the assembly's folder or on LD_LIBRARY_PATH. Strings come as UTF-16 (CharSet.Unicode).
 */
#include <errno.h>
#include <fcntl.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_INVALID_PRINTER_NAME 1801

/* PRINTER_INFO_2W: thirteen pointers, then eight 32-bit fields. */
typedef struct {
    void *server, *printer, *share;
    uint16_t *port;
    void *driver, *comment, *location, *devmode, *sepfile, *processor, *datatype, *parameters, *security;
    uint32_t attributes, priority, default_priority, start_time, until_time, status, jobs, average_ppm;
} PrinterInfo2;

/* DOC_INFO_1W. */
typedef struct { const uint16_t *name, *output, *datatype; } DocInfo1;

/* An open printer: its folder, and the job file while a document is open. */
typedef struct { char dir[4096]; int job; } Handle;

/* Appends UTF-16 text to a UTF-8 buffer of size n. */
static void utf8(char *out, size_t n, const uint16_t *s)
{
    size_t len = strlen(out);
    for (; s && *s && len + 5 < n; s++) {
        uint32_t c = *s;
        if (c >= 0xD800 && c < 0xDC00 && s[1] >= 0xDC00 && s[1] < 0xE000) c = 0x10000 + ((c - 0xD800) << 10) + (*++s - 0xDC00);
        if (c < 0x80) out[len++] = (char)c;
        else if (c < 0x800) { out[len++] = (char)(0xC0 | c >> 6); out[len++] = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) { out[len++] = (char)(0xE0 | c >> 12); out[len++] = (char)(0x80 | (c >> 6 & 0x3F)); out[len++] = (char)(0x80 | (c & 0x3F)); }
        else { out[len++] = (char)(0xF0 | c >> 18); out[len++] = (char)(0x80 | (c >> 12 & 0x3F)); out[len++] = (char)(0x80 | (c >> 6 & 0x3F)); out[len++] = (char)(0x80 | (c & 0x3F)); }
    }
    out[len] = 0;
}

int OpenPrinter(const uint16_t *name, Handle **h, void *defaults)
{
    (void)defaults;
    const char *root = getenv("BRIRIVEX_WINSPOOL_DIR");
    Handle *p = calloc(1, sizeof *p);
    snprintf(p->dir, sizeof p->dir, "%s/", root && *root ? root : "/tmp/winspool");
    utf8(p->dir, sizeof p->dir, name);
    struct stat st;
    if (!name || stat(p->dir, &st) != 0 || !S_ISDIR(st.st_mode)) { free(p); *h = NULL; errno = ERROR_INVALID_PRINTER_NAME; return 0; }
    p->job = -1;
    *h = p;
    return 1;
}

int ClosePrinter(Handle *h)
{
    if (h && h->job >= 0) close(h->job);
    free(h);
    return 1;
}

int GetPrinter(Handle *h, int level, uint8_t *buf, int size, int *needed)
{
    uint32_t status = 0, attributes = 0;
    char port[256] = "", path[4352];
    snprintf(path, sizeof path, "%s/status", h->dir);
    FILE *f = fopen(path, "r");
    if (f) { if (fscanf(f, "%i %i %255s", (int *)&status, (int *)&attributes, port) < 1) status = 0; fclose(f); }
    size_t plen = strlen(port);
    *needed = (int)(sizeof(PrinterInfo2) + (plen + 1) * 2);
    if (level != 2 || !buf || size < *needed) { errno = ERROR_INSUFFICIENT_BUFFER; return 0; }
    memset(buf, 0, (size_t)*needed);
    PrinterInfo2 *info = (PrinterInfo2 *)buf;
    info->port = (uint16_t *)(buf + sizeof(PrinterInfo2));
    for (size_t i = 0; i <= plen; i++) info->port[i] = (uint8_t)port[i];
    info->attributes = attributes;
    info->status = status;
    return 1;
}

int StartDocPrinter(Handle *h, int level, const DocInfo1 *di)
{
    if (level != 1 || !di || h->job >= 0) return 0;
    for (int n = 1; n < 100000; n++) {
        char path[8192];
        snprintf(path, sizeof path, "%s/%d-", h->dir, n);
        utf8(path, sizeof path, di->name);
        strcat(path, ".");
        utf8(path, sizeof path, di->datatype);
        h->job = open(path, O_WRONLY | O_CREAT | O_EXCL, 0644);
        if (h->job >= 0) return n;
        if (errno != EEXIST) return 0;
    }
    return 0;
}

int StartPagePrinter(Handle *h) { return h->job >= 0; }

int EndPagePrinter(Handle *h) { return h->job >= 0; }

int WritePrinter(Handle *h, const void *buf, int count, int *written)
{
    ssize_t n = h->job >= 0 ? write(h->job, buf, (size_t)count) : -1;
    *written = n < 0 ? 0 : (int)n;
    return n >= 0;
}

int EndDocPrinter(Handle *h)
{
    if (h->job < 0) return 0;
    close(h->job);
    h->job = -1;
    return 1;
}
