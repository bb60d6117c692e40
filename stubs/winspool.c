/* Stand-in for the Windows print spooler (winspool.drv) and the receipt printers behind it.
 * Each file in the folder $WINSPOOL_DIR is one installed printer, named as the file; the bytes of
 * every document written to a printer are appended to its file unchanged. $WINSPOOL_DEFAULT names
 * the default printer. It has only the functions that MiviLin's RawPrinter calls. */
#include <errno.h>
#include <iconv.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

typedef int BOOL;
typedef uint16_t WCHAR;
typedef uint32_t DWORD;

#define ERROR_FILE_NOT_FOUND 2
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_INVALID_PRINTER_NAME 1801

static DWORD last_job;

/* Converts inlen bytes between two encodings; returns the bytes written, cut to fit outsize. */
static size_t convert(const char *to, const char *from, const void *in, size_t inlen, void *out, size_t outsize)
{
    iconv_t cd = iconv_open(to, from);
    char *ip = (char *)in, *op = out;
    size_t il = inlen, ol = outsize;
    iconv(cd, &ip, &il, &op, &ol);
    iconv_close(cd);
    return outsize - ol;
}

/* pcchBuffer is in characters, the terminating null included. */
BOOL GetDefaultPrinterW(WCHAR *pszBuffer, DWORD *pcchBuffer)
{
    const char *name = getenv("WINSPOOL_DEFAULT");
    if (!name || !*name) { *pcchBuffer = 0; errno = ERROR_FILE_NOT_FOUND; return 0; }
    WCHAR wide[1024] = {0};
    DWORD need = (DWORD)(convert("UTF-16LE", "UTF-8", name, strlen(name), wide, sizeof wide - 2) / 2 + 1);
    if (!pszBuffer || *pcchBuffer < need) { *pcchBuffer = need; errno = ERROR_INSUFFICIENT_BUFFER; return 0; }
    memcpy(pszBuffer, wide, need * sizeof(WCHAR));
    *pcchBuffer = need;
    return 1;
}

BOOL OpenPrinterW(const WCHAR *pPrinterName, void **phPrinter, void *pDefault)
{
    (void)pDefault;
    const char *dir = getenv("WINSPOOL_DIR");
    char name[1024] = {0}, path[4096];
    size_t len = 0;
    struct stat st;
    *phPrinter = NULL;
    while (pPrinterName[len]) len++;
    convert("UTF-8", "UTF-16LE", pPrinterName, len * 2, name, sizeof name - 1);
    snprintf(path, sizeof path, "%s/%s", dir ? dir : "", name);
    if (!dir || !*name || stat(path, &st) != 0 || !S_ISREG(st.st_mode)) {
        errno = ERROR_INVALID_PRINTER_NAME;
        return 0;
    }
    *phPrinter = strdup(path); /* the handle is the printer file's path */
    return 1;
}

BOOL ClosePrinter(void *hPrinter) { free(hPrinter); return 1; }

/* Returns the job id, above 0. */
DWORD StartDocPrinterW(void *hPrinter, DWORD Level, void *pDocInfo)
{
    (void)hPrinter; (void)Level; (void)pDocInfo;
    return __sync_add_and_fetch(&last_job, 1);
}

BOOL EndDocPrinter(void *hPrinter) { (void)hPrinter; return 1; }

BOOL StartPagePrinter(void *hPrinter) { (void)hPrinter; return 1; }

BOOL EndPagePrinter(void *hPrinter) { (void)hPrinter; return 1; }

BOOL WritePrinter(void *hPrinter, const void *pBuf, DWORD cbBuf, DWORD *pcWritten)
{
    FILE *f = fopen(hPrinter, "ab");
    *pcWritten = 0;
    if (!f) return 0;
    *pcWritten = (DWORD)fwrite(pBuf, 1, cbBuf, f);
    if (fclose(f) != 0) return 0;
    return *pcWritten == cbBuf;
}
