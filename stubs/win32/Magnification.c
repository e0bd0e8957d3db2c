/* Stands in for Magnification.dll: the magnifier is unavailable, as on a PC without it. */
#include "win32.h"

BOOL MagInitialize(void) { return 0; }
BOOL MagUninitialize(void) { return 1; }
typedef struct { LONG left, top, right, bottom; } RECT;

BOOL MagSetWindowSource(HANDLE window, RECT source) { return 0; }
BOOL MagSetColorEffect(HANDLE window, float *effect) { return 0; }
