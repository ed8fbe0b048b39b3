/* Stand-in for the Windows print spooler (winspool.drv), loaded by the app's own DllImports.
   The printers are the folders of PDV_PRINTER_DIR (the default one is PDV_DEFAULT_PRINTER, else the
   first by name); each RAW job is written as one file <printer>/job-<time>-<pid>-<n>.prn. */
#include "wide.h"
#include <dirent.h>
#include <stdlib.h>
#include <strings.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>

#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_INVALID_PRINTER_NAME 1801
#define ERROR_INVALID_HANDLE 6

typedef struct { char folder[4096]; char temp[4200]; FILE *job; } Printer;
typedef struct { char16_t *name; char16_t *server; uint32_t attributes; } PrinterInfo4;

static const char *root(void) {
    const char *dir = getenv("PDV_PRINTER_DIR");
    return dir && *dir ? dir : "printers";
}

static int by_name(const void *a, const void *b) { return strcasecmp(*(char *const *)a, *(char *const *)b); }

/* Folder names of PDV_PRINTER_DIR, sorted; the caller frees them. */
static int list(char ***names) {
    DIR *dir = opendir(root());
    int count = 0, size = 8;
    *names = malloc(size * sizeof(char *));
    struct dirent *entry;
    while (dir && (entry = readdir(dir))) {
        char path[4096];
        struct stat info;
        if (entry->d_name[0] == '.') continue;
        snprintf(path, sizeof path, "%s/%s", root(), entry->d_name);
        if (stat(path, &info) != 0 || !S_ISDIR(info.st_mode)) continue;
        if (count == size) *names = realloc(*names, (size *= 2) * sizeof(char *));
        (*names)[count++] = strdup(entry->d_name);
    }
    if (dir) closedir(dir);
    qsort(*names, count, sizeof(char *), by_name);
    return count;
}

static void release(char **names, int count) {
    for (int i = 0; i < count; i++) free(names[i]);
    free(names);
}

/* The folder whose name matches (case aside, as Windows does), or NULL. */
static char *find(const char *name) {
    char **names, *found = NULL;
    int count = list(&names);
    for (int i = 0; i < count && !found; i++)
        if (strcasecmp(names[i], name) == 0) found = strdup(names[i]);
    release(names, count);
    return found;
}

static char *default_printer(void) {
    const char *configured = getenv("PDV_DEFAULT_PRINTER");
    char *found = configured && *configured ? find(configured) : NULL;
    if (!found) {
        char **names;
        int count = list(&names);
        if (count > 0) found = strdup(names[0]);
        release(names, count);
    }
    return found;
}

EXPORT int OpenPrinter(const char16_t *name, void **handle, void *defaults) {
    char utf8[1024];
    (void)defaults;
    *handle = NULL;
    to_utf8(name, utf8, sizeof utf8);
    char *folder = find(utf8);
    if (!folder) { errno = ERROR_INVALID_PRINTER_NAME; return 0; }
    Printer *printer = calloc(1, sizeof(Printer));
    snprintf(printer->folder, sizeof printer->folder, "%s/%s", root(), folder);
    free(folder);
    *handle = printer;
    return 1;
}

EXPORT int ClosePrinter(Printer *printer) {
    if (!printer) { errno = ERROR_INVALID_HANDLE; return 0; }
    if (printer->job) { fclose(printer->job); remove(printer->temp); }
    free(printer);
    return 1;
}

EXPORT int StartDocPrinter(Printer *printer, int level, void *info) {
    static int sequence;
    (void)level; (void)info;
    if (!printer || printer->job) { errno = ERROR_INVALID_HANDLE; return 0; }
    int job = __atomic_add_fetch(&sequence, 1, __ATOMIC_SEQ_CST);
    snprintf(printer->temp, sizeof printer->temp, "%s/.job-%d-%d.tmp", printer->folder, (int)getpid(), job);
    printer->job = fopen(printer->temp, "wb");
    return printer->job ? job : 0;
}

EXPORT int StartPagePrinter(Printer *printer) { return printer && printer->job ? 1 : 0; }
EXPORT int EndPagePrinter(Printer *printer) { return printer && printer->job ? 1 : 0; }

EXPORT int WritePrinter(Printer *printer, const void *bytes, int count, int *written) {
    *written = 0;
    if (!printer || !printer->job) { errno = ERROR_INVALID_HANDLE; return 0; }
    *written = (int)fwrite(bytes, 1, count, printer->job);
    return *written == count;
}

/* The job becomes visible under its final name only once it is whole. */
EXPORT int EndDocPrinter(Printer *printer) {
    static int sequence;
    struct timespec now;
    char final[4300];
    if (!printer || !printer->job) { errno = ERROR_INVALID_HANDLE; return 0; }
    fclose(printer->job);
    printer->job = NULL;
    clock_gettime(CLOCK_REALTIME, &now);
    snprintf(final, sizeof final, "%s/job-%lld%09ld-%d-%d.prn", printer->folder,
        (long long)now.tv_sec, now.tv_nsec, (int)getpid(), __atomic_add_fetch(&sequence, 1, __ATOMIC_SEQ_CST));
    return rename(printer->temp, final) == 0;
}

EXPORT int GetDefaultPrinter(char16_t *buffer, int *length) {
    char *name = default_printer();
    if (!name) { errno = 2; return 0; } /* ERROR_FILE_NOT_FOUND: no printer installed */
    int needed = (int)utf16_length(name) + 1;
    int fits = buffer && *length >= needed;
    if (fits) to_utf16(name, buffer, needed);
    else errno = ERROR_INSUFFICIENT_BUFFER;
    *length = needed;
    free(name);
    return fits;
}

/* Level 4 only (PRINTER_INFO_4W), the structures first and their names after them. */
EXPORT int EnumPrinters(int flags, const char16_t *server, int level, uint8_t *buffer, int size, int *needed, int *returned) {
    char **names;
    (void)flags; (void)server;
    *returned = 0;
    if (level != 4) { errno = 124; return 0; } /* ERROR_INVALID_LEVEL */
    int count = list(&names);
    size_t total = count * sizeof(PrinterInfo4);
    for (int i = 0; i < count; i++) total += (utf16_length(names[i]) + 1) * sizeof(char16_t);
    *needed = (int)total;
    if (!buffer || size < (int)total) {
        release(names, count);
        errno = ERROR_INSUFFICIENT_BUFFER;
        return 0;
    }
    char16_t *text = (char16_t *)(buffer + count * sizeof(PrinterInfo4));
    for (int i = 0; i < count; i++) {
        PrinterInfo4 *info = (PrinterInfo4 *)buffer + i;
        size_t chars = utf16_length(names[i]) + 1;
        to_utf16(names[i], text, chars);
        info->name = text;
        info->server = NULL;
        info->attributes = 0x40; /* PRINTER_ATTRIBUTE_LOCAL */
        text += chars;
    }
    *returned = count;
    release(names, count);
    return 1;
}
