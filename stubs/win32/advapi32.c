/* Stands in for advapi32.dll: privileges are granted at once; nothing here needs them. */
#include "win32.h"

BOOL OpenProcessToken(HANDLE process, DWORD access, HANDLE *token) { *token = 0x7000; return 1; }
BOOL LookupPrivilegeValueW(const WCHAR *system, const WCHAR *name, uint64_t *luid) { *luid = 0; return 1; }
ALIAS(LookupPrivilegeValue, LookupPrivilegeValueW)
BOOL AdjustTokenPrivileges(HANDLE token, BOOL disableAll, void *state, DWORD length, void *previous, DWORD *returned)
{
    if (returned) *returned = 0;
    return 1;
}
