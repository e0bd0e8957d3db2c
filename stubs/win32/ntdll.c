/* Stands in for ntdll.dll: the timer resolution Windows reports (15.625 ms, 0.5 ms finest) and
 * holds while a request stands; the memory-list commands change nothing here. */
#include "win32.h"

static DWORD current = 156250;

int NtQueryTimerResolution(DWORD *coarsest, DWORD *finest, DWORD *now)
{
    *coarsest = 156250;
    *finest = 5000;
    *now = current;
    return 0;
}

int NtSetTimerResolution(DWORD desired, uint8_t set, DWORD *now)
{
    current = set ? (desired < 5000 ? 5000 : desired) : 156250;
    *now = current;
    return 0;
}

int NtSetSystemInformation(int kind, void *information, DWORD length) { return 0; }
int RtlAdjustPrivilege(DWORD privilege, uint8_t enable, uint8_t thread, uint8_t *was) { if (was) *was = 0; return 0; }

/* Every call here succeeds, so any other status has no message of its own. */
DWORD RtlNtStatusToDosError(int status) { return status == 0 ? 0 : 317; /* ERROR_MR_MID_NOT_FOUND */ }
