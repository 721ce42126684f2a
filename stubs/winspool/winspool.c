/* Stand-in for the Windows print spooler (winspool.drv), loaded by Mono as libwinspool.drv.so.
 * Only the seven entry points RawPrinter calls: each RAW job goes to the CUPS queue of that name,
 * its bytes unchanged. Strings come in as UTF-16, as Windows passes them. */
#include <cups/cups.h>
#include <iconv.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

typedef struct { char name[256]; int job; } printer_t;
typedef struct { const uint16_t *doc_name, *output_file, *data_type; } doc_info_1;

static void to_utf8(const uint16_t *text, char *out, size_t size)
{
    size_t length = 0, left = size - 1;
    while (text && text[length]) length++;
    length *= 2;
    char *in = (char *)text;
    iconv_t cd = iconv_open("UTF-8", "UTF-16LE");
    iconv(cd, &in, &length, &out, &left);
    iconv_close(cd);
    *out = '\0';
}

int OpenPrinter(const uint16_t *name, printer_t **handle, void *defaults)
{
    (void)defaults;
    printer_t *printer = calloc(1, sizeof *printer);
    to_utf8(name, printer->name, sizeof printer->name);
    cups_dest_t *dest = cupsGetNamedDest(CUPS_HTTP_DEFAULT, printer->name, NULL);
    if (!dest) { free(printer); *handle = NULL; return 0; }
    cupsFreeDests(1, dest);
    *handle = printer;
    return 1;
}

int StartDocPrinter(printer_t *printer, int level, const doc_info_1 *info)
{
    (void)level;
    char title[256];
    to_utf8(info->doc_name, title, sizeof title);
    printer->job = cupsCreateJob(CUPS_HTTP_DEFAULT, printer->name, title, 0, NULL);
    if (printer->job && cupsStartDocument(CUPS_HTTP_DEFAULT, printer->name, printer->job, title,
                                          CUPS_FORMAT_RAW, 1) != HTTP_STATUS_CONTINUE)
        printer->job = 0;
    return printer->job;
}

int StartPagePrinter(printer_t *printer) { return printer != NULL; }
int EndPagePrinter(printer_t *printer) { return printer != NULL; }

int WritePrinter(printer_t *printer, const void *bytes, int count, int *written)
{
    *written = 0;
    if (!printer->job || cupsWriteRequestData(CUPS_HTTP_DEFAULT, bytes, (size_t)count) != HTTP_STATUS_CONTINUE)
        return 0;
    *written = count;
    return 1;
}

int EndDocPrinter(printer_t *printer)
{
    return printer->job && cupsFinishDocument(CUPS_HTTP_DEFAULT, printer->name) == IPP_STATUS_OK;
}

int ClosePrinter(printer_t *printer)
{
    free(printer);
    return 1;
}
