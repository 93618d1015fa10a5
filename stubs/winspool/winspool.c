/*
 * Stands in for the Windows print spooler (winspool.drv) that RawPrinterService calls by
 * DllImport. On Linux the runtime looks for "winspool.drv" also as libwinspool.drv.so, which
 * this file builds (NortaNor.csproj runs gcc). Each RAW job is written to one file in a folder
 * per printer name under the spool root: the environment variable NORTANOR_SPOOL_DIR, or
 * nortanor-spool in the temp folder when it is not set (the same folder the Spire.Pdf stand-in
 * writes to). Only the entry points RawPrinterService imports, under the names it imports (the
 * runtime adds no W suffix on Linux); the Unicode ones take UTF-16 strings.
 */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>

typedef int BOOL;
typedef uint16_t WCHAR;

typedef struct {
    WCHAR *pDocName;
    WCHAR *pOutputFile;
    WCHAR *pDatatype;
} DOC_INFO_1;

typedef struct {
    char folder[4096];
    char temporary[4200];
    FILE *job;
    int job_id;
    int page_started;
} PRINTER;

static int job_number;

/* UTF-16 to UTF-8; '/' and '\' become '_' so a printer name is one folder. */
static void to_folder_name(const WCHAR *name, char *out, size_t size)
{
    size_t n = 0;
    for (; *name && n + 4 < size; name++) {
        uint32_t c = *name;
        if (c >= 0xD800 && c <= 0xDBFF && name[1] >= 0xDC00 && name[1] <= 0xDFFF) {
            c = 0x10000 + ((c - 0xD800) << 10) + (name[1] - 0xDC00);
            name++;
        }
        if (c == '/' || c == '\\') {
            c = '_';
        }
        if (c < 0x80) {
            out[n++] = (char)c;
        } else if (c < 0x800) {
            out[n++] = (char)(0xC0 | (c >> 6));
            out[n++] = (char)(0x80 | (c & 0x3F));
        } else if (c < 0x10000) {
            out[n++] = (char)(0xE0 | (c >> 12));
            out[n++] = (char)(0x80 | ((c >> 6) & 0x3F));
            out[n++] = (char)(0x80 | (c & 0x3F));
        } else {
            out[n++] = (char)(0xF0 | (c >> 18));
            out[n++] = (char)(0x80 | ((c >> 12) & 0x3F));
            out[n++] = (char)(0x80 | ((c >> 6) & 0x3F));
            out[n++] = (char)(0x80 | (c & 0x3F));
        }
    }
    out[n] = '\0';
}

static int make_folders(char *path)
{
    for (char *p = path + 1; *p; p++) {
        if (*p == '/') {
            *p = '\0';
            if (mkdir(path, 0777) != 0 && errno != EEXIST) {
                return -1;
            }
            *p = '/';
        }
    }
    return mkdir(path, 0777) != 0 && errno != EEXIST ? -1 : 0;
}

BOOL OpenPrinter(const WCHAR *printerName, PRINTER **printerHandle, void *defaults)
{
    (void)defaults;
    *printerHandle = NULL;
    if (printerName == NULL || *printerName == 0) {
        errno = EINVAL;
        return 0;
    }

    char name[1024];
    to_folder_name(printerName, name, sizeof name);
    const char *root = getenv("NORTANOR_SPOOL_DIR");
    const char *temp = getenv("TMPDIR");
    PRINTER *printer = calloc(1, sizeof *printer);
    if (printer == NULL) {
        return 0;
    }
    if (root != NULL && *root) {
        snprintf(printer->folder, sizeof printer->folder, "%s/%s", root, name);
    } else {
        snprintf(printer->folder, sizeof printer->folder, "%s/nortanor-spool/%s", temp != NULL && *temp ? temp : "/tmp", name);
    }
    if (make_folders(printer->folder) != 0) {
        int error = errno;
        free(printer);
        errno = error;
        return 0;
    }
    *printerHandle = printer;
    return 1;
}

int StartDocPrinter(PRINTER *printer, int level, DOC_INFO_1 *documentInfo)
{
    (void)documentInfo;
    if (printer == NULL || level != 1 || printer->job != NULL) {
        errno = EINVAL;
        return 0;
    }
    printer->job_id = __sync_add_and_fetch(&job_number, 1);
    snprintf(printer->temporary, sizeof printer->temporary, "%s/.%d-%d.tmp", printer->folder, (int)getpid(), printer->job_id);
    printer->job = fopen(printer->temporary, "wb");
    return printer->job != NULL ? printer->job_id : 0;
}

BOOL StartPagePrinter(PRINTER *printer)
{
    if (printer == NULL || printer->job == NULL || printer->page_started) {
        errno = EINVAL;
        return 0;
    }
    printer->page_started = 1;
    return 1;
}

BOOL WritePrinter(PRINTER *printer, const void *bytes, int byteCount, int *bytesWritten)
{
    *bytesWritten = 0;
    if (printer == NULL || printer->job == NULL || byteCount < 0) {
        errno = EINVAL;
        return 0;
    }
    *bytesWritten = (int)fwrite(bytes, 1, (size_t)byteCount, printer->job);
    return *bytesWritten == byteCount;
}

BOOL EndPagePrinter(PRINTER *printer)
{
    if (printer == NULL || !printer->page_started) {
        errno = EINVAL;
        return 0;
    }
    printer->page_started = 0;
    return 1;
}

/* The job gets its final name only when it is complete, so a reader never sees half a job. */
BOOL EndDocPrinter(PRINTER *printer)
{
    if (printer == NULL || printer->job == NULL) {
        errno = EINVAL;
        return 0;
    }
    int closed = fclose(printer->job) == 0;
    printer->job = NULL;
    printer->page_started = 0;

    char stamp[32];
    char final_name[4300];
    time_t now = time(NULL);
    strftime(stamp, sizeof stamp, "%Y%m%d-%H%M%S", localtime(&now));
    snprintf(final_name, sizeof final_name, "%s/%s-%d-%06d.raw", printer->folder, stamp, (int)getpid(), printer->job_id);
    return closed && rename(printer->temporary, final_name) == 0;
}

BOOL ClosePrinter(PRINTER *printer)
{
    if (printer == NULL) {
        errno = EINVAL;
        return 0;
    }
    if (printer->job != NULL) {
        fclose(printer->job);
        remove(printer->temporary);
    }
    free(printer);
    return 1;
}
