/* Stands in for kernel32.dll: memory status and the CPU layout come from Linux's /proc and /sys;
 * the rest answers as a PC with nothing to change. */
#include "win32.h"
#include <errno.h>

typedef struct {
    DWORD length, load;
    uint64_t totalPhys, availPhys, totalPageFile, availPageFile, totalVirtual, availVirtual, availExtendedVirtual;
} MEMORYSTATUSEX;

BOOL GlobalMemoryStatusEx(MEMORYSTATUSEX *status)
{
    uint64_t total = meminfo("MemTotal"), available = meminfo("MemAvailable");
    if (!status || !total) return 0;
    status->load = (DWORD)(100 - available * 100 / total);
    status->totalPhys = total;
    status->availPhys = available;
    status->totalPageFile = total + meminfo("SwapTotal");
    status->availPageFile = available + meminfo("SwapFree");
    status->totalVirtual = status->availVirtual = 0x7FFFFFFE0000ULL; /* the 128 TB user space of x64 Windows */
    status->availExtendedVirtual = 0;
    return 1;
}

/* The process image stands for every module; no other module is loaded. */
HANDLE GetModuleHandleW(const WCHAR *name) { return name ? 0 : 0x400000; }
ALIAS(GetModuleHandle, GetModuleHandleW)

/* Nothing here changes Linux's own scheduling or file cache. Process handles are Mono's own; any
 * but 0 names a process. */
BOOL SetProcessInformation(HANDLE process, int kind, void *information, DWORD size) { return process != 0; }
BOOL SetSystemFileCacheSize(intptr_t minimum, intptr_t maximum, DWORD flags) { return 1; }

/* RelationProcessorCore records: one per physical core, SMT flagged, every core of efficiency
 * class 0 as on a CPU without E-cores. */
BOOL GetLogicalProcessorInformationEx(int relation, uint8_t *buffer, DWORD *length)
{
    enum { RECORD = 48 };
    long count = sysconf(_SC_NPROCESSORS_CONF);
    long core_of[1024];
    int cores = 0;
    uint8_t records[1024 * RECORD];
    if (relation != 0 && relation != 0xFFFF) { *length = 0; return 1; }
    memset(records, 0, sizeof records);
    for (long cpu = 0; cpu < count && cpu < 1024; cpu++) {
        char path[96];
        long package = 0, core = cpu;
        FILE *file;
        snprintf(path, sizeof path, "/sys/devices/system/cpu/cpu%ld/topology/core_id", cpu);
        if ((file = fopen(path, "r"))) { if (fscanf(file, "%ld", &core) != 1) core = cpu; fclose(file); }
        snprintf(path, sizeof path, "/sys/devices/system/cpu/cpu%ld/topology/physical_package_id", cpu);
        if ((file = fopen(path, "r"))) { if (fscanf(file, "%ld", &package) != 1) package = 0; fclose(file); }
        long id = package << 20 | core;
        int index = 0;
        while (index < cores && core_of[index] != id) index++;
        uint8_t *record = records + index * RECORD;
        if (index == cores) {
            core_of[cores++] = id;
            *(DWORD *)record = 0;               /* RelationProcessorCore */
            *(DWORD *)(record + 4) = RECORD;
            *(uint16_t *)(record + 30) = 1;     /* GroupCount */
        } else {
            record[8] = 1;                      /* LTP_PC_SMT */
        }
        if (cpu < 64) *(uint64_t *)(record + 32) |= 1ULL << cpu;
    }
    DWORD needed = (DWORD)(cores * RECORD);
    if (!buffer || *length < needed) { *length = needed; errno = 122; return 0; } /* ERROR_INSUFFICIENT_BUFFER */
    memcpy(buffer, records, needed);
    *length = needed;
    return 1;
}

/* Volumes open as one handle whose flush is Linux's sync; the handle is no file of Mono's. */
HANDLE CreateFileW(const WCHAR *name, DWORD rights, DWORD share, void *security, DWORD disposition, DWORD flags, HANDLE template)
{
    return 0x7300;
}
ALIAS(CreateFile, CreateFileW)

BOOL FlushFileBuffers(HANDLE file)
{
    sync();
    return 1;
}
