/* Windows types and small helpers shared by the Win32 stand-in libraries in this folder. Each
 * .c file stands in for one Windows DLL and is built into lib<dll>.so, which Mono loads from
 * LD_LIBRARY_PATH for "<dll>.dll". Sizes follow Windows' 64-bit ABI (BOOL, DWORD and LONG are
 * 32 bits, handles are pointer-sized, text is UTF-16). */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

typedef int32_t BOOL;
typedef uint32_t DWORD;
typedef int32_t LONG;
typedef intptr_t HANDLE;
typedef uint16_t WCHAR;
typedef struct { DWORD low, high; } FILETIME;

/* A second name for a function, e.g. the W form Windows exports beside the plain one. */
#define ALIAS(name, target) __typeof__(target) name __attribute__((alias(#target)));

/* Process handles from OpenProcess are the pid above this base; -1 is the current process. */
#define PROCESS_BASE 0x100000000LL

static inline int pid_of(HANDLE process)
{
    if (process == -1) return getpid();
    return process > PROCESS_BASE ? (int)(process - PROCESS_BASE) : 0;
}

/* 100 ns units, as FILETIME counts them. */
static inline void filetime(FILETIME *time, uint64_t units)
{
    if (!time) return;
    time->low = (DWORD)units;
    time->high = (DWORD)(units >> 32);
}

/* The kB value of one /proc/meminfo line, in bytes. */
static inline uint64_t meminfo(const char *name)
{
    char line[256];
    uint64_t value = 0;
    size_t length = strlen(name);
    FILE *file = fopen("/proc/meminfo", "r");
    if (!file) return 0;
    while (fgets(line, sizeof line, file))
        if (!strncmp(line, name, length) && line[length] == ':') { value = strtoull(line + length + 1, NULL, 10) * 1024; break; }
    fclose(file);
    return value;
}

/* utime and stime (clock ticks) and resident pages of a process from /proc. */
static inline int process_stat(int pid, uint64_t *user, uint64_t *kernel, uint64_t *start, uint64_t *resident)
{
    char path[64], text[1024];
    snprintf(path, sizeof path, "/proc/%d/stat", pid);
    FILE *file = fopen(path, "r");
    if (!file) return 0;
    size_t n = fread(text, 1, sizeof text - 1, file);
    fclose(file);
    text[n] = 0;
    char *p = strrchr(text, ')'); /* the name may hold spaces */
    if (!p) return 0;
    unsigned long long u, k, s; long long rss;
    if (sscanf(p + 2, "%*c %*d %*d %*d %*d %*d %*u %*u %*u %*u %*u %llu %llu %*d %*d %*d %*d %*d %*d %llu %*u %lld",
               &u, &k, &s, &rss) != 4) return 0;
    if (user) *user = u;
    if (kernel) *kernel = k;
    if (start) *start = s;
    if (resident) *resident = (uint64_t)rss;
    return 1;
}

/* Clock ticks to 100 ns units. */
static inline uint64_t ticks(uint64_t count) { return count * 10000000ULL / (uint64_t)sysconf(_SC_CLK_TCK); }
