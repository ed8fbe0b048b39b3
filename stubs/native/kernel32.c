/* Stand-in for the Windows kernel32.dll memory counters the app's DllImports call: the figures are
   the process's real ones, read from Linux's /proc/<pid>/status. */
#include "wide.h"
#include <stdlib.h>
#include <unistd.h>

typedef struct {
    uint32_t Size, PageFaultCount;
    size_t PeakWorkingSetSize, WorkingSetSize, QuotaPeakPagedPoolUsage, QuotaPagedPoolUsage,
        QuotaPeakNonPagedPoolUsage, QuotaNonPagedPoolUsage, PagefileUsage, PeakPagefileUsage,
        PrivateUsage, PrivateWorkingSetSize;
    uint64_t SharedCommitUsage;
} ProcessMemoryCountersEx2;

/* The handle is the process id itself; 0 (NULL) when there is no such process. */
EXPORT void *OpenProcess(uint32_t desired, int inherit, uint32_t pid) {
    char path[64];
    (void)desired; (void)inherit;
    snprintf(path, sizeof path, "/proc/%u", pid);
    if (pid == 0 || access(path, F_OK) != 0) { errno = 87; return NULL; } /* ERROR_INVALID_PARAMETER */
    return (void *)(uintptr_t)pid;
}

EXPORT int CloseHandle(void *handle) { return handle != NULL; }

/* Bytes of one "Name:   123 kB" line of /proc/<pid>/status, 0 when absent. */
static size_t field(const char *status, const char *name) {
    const char *line = strstr(status, name);
    return line ? (size_t)strtoull(line + strlen(name), NULL, 10) * 1024 : 0;
}

EXPORT int K32GetProcessMemoryInfo(void *process, ProcessMemoryCountersEx2 *counters, uint32_t size) {
    char path[64], status[8192];
    snprintf(path, sizeof path, "/proc/%u/status", (unsigned)(uintptr_t)process);
    FILE *file = fopen(path, "r");
    if (!file || size < sizeof(ProcessMemoryCountersEx2)) {
        if (file) fclose(file);
        errno = file ? 24 : 6; /* ERROR_BAD_LENGTH, ERROR_INVALID_HANDLE */
        return 0;
    }
    size_t read = fread(status, 1, sizeof status - 1, file);
    fclose(file);
    status[read] = 0;
    memset(counters, 0, sizeof *counters);
    counters->Size = size;
    counters->PeakWorkingSetSize = field(status, "VmHWM:");
    counters->WorkingSetSize = field(status, "VmRSS:");
    counters->PrivateWorkingSetSize = field(status, "RssAnon:");
    counters->PrivateUsage = counters->PagefileUsage = counters->PrivateWorkingSetSize + field(status, "VmSwap:");
    counters->PeakPagefileUsage = counters->PagefileUsage;
    counters->SharedCommitUsage = field(status, "RssShmem:");
    return 1;
}
