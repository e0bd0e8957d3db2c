/* Stands in for psapi.dll: a process's memory from /proc/<pid>/statm, the system's from
 * /proc/meminfo; emptying a working set changes nothing on Linux. */
#include "win32.h"

typedef struct {
    DWORD cb, pageFaults;
    uintptr_t peakWorkingSet, workingSet, quotaPeakPaged, quotaPaged, quotaPeakNonPaged, quotaNonPaged, pagefile, peakPagefile, privateUsage;
} PROCESS_MEMORY_COUNTERS_EX;

typedef struct {
    DWORD cb;
    uintptr_t commitTotal, commitLimit, commitPeak, physicalTotal, physicalAvailable, systemCache, kernelTotal, kernelPaged, kernelNonpaged, pageSize;
    DWORD handles, processes, threads;
} PERFORMANCE_INFORMATION;

BOOL EmptyWorkingSet(HANDLE process) { return pid_of(process) != 0; }

BOOL GetProcessMemoryInfo(HANDLE process, PROCESS_MEMORY_COUNTERS_EX *counters, DWORD size)
{
    uint64_t resident;
    long page = sysconf(_SC_PAGESIZE);
    if (!process_stat(pid_of(process), NULL, NULL, NULL, &resident) || size < 72) return 0;
    memset((char *)counters + 4, 0, size - 4);
    counters->cb = size;
    counters->peakWorkingSet = counters->workingSet = resident * page;
    counters->pagefile = counters->peakPagefile = resident * page;
    if (size >= sizeof *counters) counters->privateUsage = resident * page;
    return 1;
}

BOOL GetPerformanceInfo(PERFORMANCE_INFORMATION *info, DWORD size)
{
    long page = sysconf(_SC_PAGESIZE);
    if (size < sizeof *info) return 0;
    memset(info, 0, sizeof *info);
    info->cb = sizeof *info;
    info->pageSize = page;
    info->physicalTotal = meminfo("MemTotal") / page;
    info->physicalAvailable = meminfo("MemAvailable") / page;
    info->systemCache = meminfo("Cached") / page;
    info->commitTotal = meminfo("Committed_AS") / page;
    info->commitLimit = info->commitPeak = meminfo("CommitLimit") / page;
    info->kernelNonpaged = info->kernelTotal = meminfo("Slab") / page;
    return 1;
}
