/* Stands in for uxtheme.dll: window themes are accepted and change nothing. */
#include "win32.h"

int32_t SetWindowTheme(HANDLE window, const WCHAR *application, const WCHAR *list) { return 0; }
