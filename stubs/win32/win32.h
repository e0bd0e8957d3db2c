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

/* A second name for a function, e.g. the W form Windows exports beside the plain one. */
#define ALIAS(name, target) __typeof__(target) name __attribute__((alias(#target)));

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
