/* Stands in for winmm.dll: timer period requests succeed and change nothing. */
#include "win32.h"

DWORD timeBeginPeriod(DWORD period) { return 0; }
DWORD timeEndPeriod(DWORD period) { return 0; }
