/*
 * Stand-in for the Windows print spooler (winspool.drv) on Linux: NOT the real spooler.
 * Exports only the functions WindowsRawSender declares, with their Win32 signatures.
 * Installed printers are this machine's CUPS queues; a stopped queue (cupsdisable) reads as
 * paused. A document is "printed" by appending its bytes to <printer name>.prn in RUN_DIR,
 * which stubs/start.sh sets when it builds this file. A job is on paper once EndDocPrinter
 * returns, so no job is ever left queued.
 */
#include <cups/cups.h>
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#ifndef RUN_DIR
#define RUN_DIR "."
#endif

typedef int32_t BOOL;
typedef uint32_t DWORD;
typedef uint16_t WORD;
typedef uint16_t WCHAR;

typedef struct { char *pDocName; char *pOutputFile; char *pDatatype; } DOC_INFO_1A;

typedef struct {
    WCHAR *pServerName, *pPrinterName, *pShareName, *pPortName, *pDriverName, *pComment,
          *pLocation;
    void *pDevMode;
    WCHAR *pSepFile, *pPrintProcessor, *pDatatype, *pParameters;
    void *pSecurityDescriptor;
    DWORD Attributes, Priority, DefaultPriority, StartTime, UntilTime, Status, cJobs, AveragePPM;
} PRINTER_INFO_2W;

#define PRINTER_STATUS_PAUSED 0x00000001
#define JOB_CONTROL_DELETE 5
#define ERROR_INVALID_HANDLE 6
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INVALID_PRINTER_NAME 1801

/* One open printer, with at most one document in progress. */
typedef struct {
    char name[256];
    DWORD job;        /* 0 while no document is open */
    int deleted;      /* SetJob(JOB_CONTROL_DELETE) on the open document */
    unsigned char *data;
    size_t len;
} Printer;

static DWORD next_job = 1;

BOOL OpenPrinterA(const char *name, void **handle, void *defaults)
{
    (void)defaults;
    cups_dest_t *dest = name ? cupsGetNamedDest(CUPS_HTTP_DEFAULT, name, NULL) : NULL;
    if (!dest || strlen(name) >= sizeof(((Printer *)0)->name)) {
        cupsFreeDests(dest ? 1 : 0, dest);
        errno = ERROR_INVALID_PRINTER_NAME;
        return 0;
    }
    cupsFreeDests(1, dest);
    Printer *p = calloc(1, sizeof(Printer));
    strcpy(p->name, name);
    *handle = p;
    return 1;
}

BOOL ClosePrinter(void *handle)
{
    Printer *p = handle;
    if (!p) { errno = ERROR_INVALID_HANDLE; return 0; }
    free(p->data);
    free(p);
    return 1;
}

DWORD StartDocPrinterA(void *handle, DWORD level, DOC_INFO_1A *info)
{
    Printer *p = handle;
    if (!p || level != 1 || !info || p->job) { errno = ERROR_INVALID_PARAMETER; return 0; }
    p->job = next_job++;
    p->deleted = 0;
    p->len = 0;
    return p->job;
}

BOOL StartPagePrinter(void *handle) { return handle != NULL; }

BOOL EndPagePrinter(void *handle) { return handle != NULL; }

BOOL WritePrinter(void *handle, const void *buf, DWORD count, DWORD *written)
{
    Printer *p = handle;
    if (!p || !p->job) { errno = ERROR_INVALID_PARAMETER; return 0; }
    unsigned char *grown = realloc(p->data, p->len + count);
    if (!grown) return 0;
    memcpy(grown + p->len, buf, count);
    p->data = grown;
    p->len += count;
    *written = count;
    return 1;
}

BOOL EndDocPrinter(void *handle)
{
    Printer *p = handle;
    if (!p || !p->job) { errno = ERROR_INVALID_PARAMETER; return 0; }
    int ok = 1;
    if (!p->deleted) {
        char path[512];
        snprintf(path, sizeof path, "%s/%s.prn", RUN_DIR, p->name);
        FILE *f = fopen(path, "ab");
        ok = f && fwrite(p->data, 1, p->len, f) == p->len;
        if (f && fclose(f) != 0) ok = 0;
    }
    p->job = 0;
    p->len = 0;
    return ok;
}

BOOL GetPrinterW(void *handle, DWORD level, void *buf, DWORD size, DWORD *needed)
{
    Printer *p = handle;
    if (!p || level != 2) { *needed = 0; errno = ERROR_INVALID_PARAMETER; return 0; }
    *needed = sizeof(PRINTER_INFO_2W);
    if (!buf || size < sizeof(PRINTER_INFO_2W)) { errno = ERROR_INSUFFICIENT_BUFFER; return 0; }

    /* Read afresh each time, so a queue stopped or started since OpenPrinter shows. */
    cups_dest_t *dest = cupsGetNamedDest(CUPS_HTTP_DEFAULT, p->name, NULL);
    if (!dest) { errno = ERROR_INVALID_PRINTER_NAME; return 0; }
    const char *state = cupsGetOption("printer-state", dest->num_options, dest->options);
    PRINTER_INFO_2W *info = buf;
    memset(info, 0, sizeof *info);
    /* IPP printer-state 5 is "stopped" */
    if (state && strcmp(state, "5") == 0) info->Status = PRINTER_STATUS_PAUSED;
    cupsFreeDests(1, dest);
    return 1;
}

/* No job outlives EndDocPrinter, so a job looked up after it is never found. */
BOOL GetJobW(void *handle, DWORD job, DWORD level, void *buf, DWORD size, DWORD *needed)
{
    (void)handle; (void)job; (void)level; (void)buf; (void)size;
    *needed = 0;
    errno = ERROR_INVALID_PARAMETER;
    return 0;
}

BOOL EnumJobsW(void *handle, DWORD first, DWORD count, DWORD level, void *buf, DWORD size,
               DWORD *needed, DWORD *returned)
{
    (void)first; (void)count; (void)buf; (void)size;
    *needed = 0;
    *returned = 0;
    if (!handle || level != 1) { errno = ERROR_INVALID_PARAMETER; return 0; }
    return 1;
}

BOOL SetJobW(void *handle, DWORD job, DWORD level, void *info, DWORD command)
{
    (void)level; (void)info;
    Printer *p = handle;
    if (!p || job == 0 || job != p->job || command != JOB_CONTROL_DELETE) {
        errno = ERROR_INVALID_PARAMETER;
        return 0;
    }
    p->deleted = 1;
    return 1;
}
