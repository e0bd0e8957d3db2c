/* Stands in for dwmapi.dll: window attributes are accepted and change nothing; composition is
 * on, as on every Windows 10 and 11 PC. */
#include "win32.h"

int32_t DwmSetWindowAttribute(HANDLE window, DWORD attribute, const void *value, DWORD size) { return 0; }
int32_t DwmGetWindowAttribute(HANDLE window, DWORD attribute, void *value, DWORD size) { return (int32_t)0x80070057; /* E_INVALIDARG: no such window */ }
int32_t DwmExtendFrameIntoClientArea(HANDLE window, const void *margins) { return 0; }
int32_t DwmIsCompositionEnabled(BOOL *enabled) { *enabled = 1; return 0; }
int32_t DwmFlush(void) { return 0; }
