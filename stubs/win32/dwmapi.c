/* Stands in for dwmapi.dll: window attributes are accepted and change nothing. */
#include "win32.h"

int32_t DwmSetWindowAttribute(HANDLE window, DWORD attribute, const void *value, DWORD size) { return 0; }
