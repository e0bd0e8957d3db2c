/* Stands in for user32.dll on a desktop with no Windows windows or display adapters: no
 * foreground window, no window or display to find, hooks and hot keys that are accepted but
 * never fire. SystemParametersInfo keeps the visual-effect flags, the minimize animation and the
 * mouse acceleration in $SELTEVIK_STUB_STATE/user32-spi.bin (default
 * ~/.local/share/SelteVik-stubs), so what a program sets it reads back, from Windows' defaults. */
#include "win32.h"
#include <sys/stat.h>

HANDLE GetForegroundWindow(void) { return 0; }
DWORD GetWindowThreadProcessId(HANDLE window, DWORD *pid) { if (pid) *pid = 0; return 0; }
BOOL EnumWindows(void *callback, intptr_t parameter) { return 1; }
BOOL IsWindow(HANDLE window) { return 0; }
BOOL IsWindowVisible(HANDLE window) { return 0; }
int GetWindowTextW(HANDLE window, WCHAR *text, int size) { if (text && size > 0) text[0] = 0; return 0; }
ALIAS(GetWindowText, GetWindowTextW)
BOOL GetClientRect(HANDLE window, void *rect) { return 0; }
HANDLE SetThreadDpiAwarenessContext(HANDLE context) { return 0; }
HANDLE CreateWindowExW(DWORD exStyle, const WCHAR *className, const WCHAR *title, DWORD style, int x, int y,
                       int width, int height, HANDLE parent, HANDLE menu, HANDLE instance, void *parameter) { return 0; }
ALIAS(CreateWindowEx, CreateWindowExW)
BOOL DestroyWindow(HANDLE window) { return 0; }
BOOL SetLayeredWindowAttributes(HANDLE window, DWORD color, uint8_t alpha, DWORD flags) { return 0; }
BOOL ShowWindow(HANDLE window, int command) { return 0; }
BOOL SetWindowPos(HANDLE window, HANDLE after, int x, int y, int width, int height, DWORD flags) { return 0; }
BOOL InvalidateRect(HANDLE window, void *rect, BOOL erase) { return 0; }
BOOL UpdateLayeredWindow(HANDLE window, HANDLE screen, void *position, void *size, HANDLE source, void *origin,
                         DWORD key, void *blend, DWORD flags) { return 0; }
BOOL ClientToScreen(HANDLE window, void *point) { return 0; }
BOOL PrintWindow(HANDLE window, HANDLE dc, DWORD flags) { return 0; }
/* No display adapter to list, read or change. */
BOOL EnumDisplayDevicesW(const WCHAR *device, DWORD index, void *info, DWORD flags) { return 0; }
ALIAS(EnumDisplayDevices, EnumDisplayDevicesW)
BOOL EnumDisplaySettingsW(const WCHAR *device, DWORD mode, void *settings) { return 0; }
ALIAS(EnumDisplaySettings, EnumDisplaySettingsW)
LONG ChangeDisplaySettingsExW(const WCHAR *device, void *mode, HANDLE window, DWORD flags, void *parameter) { return -1; /* DISP_CHANGE_FAILED */ }
ALIAS(ChangeDisplaySettingsEx, ChangeDisplaySettingsExW)
HANDLE SetWindowsHookExW(int id, void *callback, HANDLE module, DWORD thread) { return 0x7100 + id; }
ALIAS(SetWindowsHookEx, SetWindowsHookExW)
BOOL UnhookWindowsHookEx(HANDLE hook) { return 1; }
intptr_t CallNextHookEx(HANDLE hook, int code, intptr_t wParam, intptr_t lParam) { return 0; }
BOOL RegisterHotKey(HANDLE window, int id, DWORD modifiers, DWORD key) { return 1; }
BOOL UnregisterHotKey(HANDLE window, int id) { return 1; }
BOOL DestroyIcon(HANDLE icon) { return 1; }
/* Messages reach no Windows window here. */
intptr_t SendMessageW(HANDLE window, DWORD message, intptr_t wParam, intptr_t lParam) { return 0; }
ALIAS(SendMessage, SendMessageW)
intptr_t SendMessageTimeoutW(HANDLE window, DWORD message, intptr_t wParam, intptr_t lParam, DWORD flags, DWORD timeout, intptr_t *result)
{
    if (result) *result = 0;
    return 1;
}
ALIAS(SendMessageTimeout, SendMessageTimeoutW)

/* Saved settings: the visual-effect flags (SPI_GET codes 0x1000-0x10FF, set = get + 1), the
 * minimize animation and the three mouse acceleration values. */
typedef struct { int32_t effects[128], animation, mouse[3]; } Parameters;

static void state_path(char *path, size_t size)
{
    const char *folder = getenv("SELTEVIK_STUB_STATE");
    if (folder && *folder) snprintf(path, size, "%s", folder);
    else snprintf(path, size, "%s/.local/share/SelteVik-stubs", getenv("HOME") ? getenv("HOME") : "/tmp");
    mkdir(path, 0755);
    strncat(path, "/user32-spi.bin", size - strlen(path) - 1);
}

static void load(Parameters *p)
{
    char path[512];
    state_path(path, sizeof path);
    FILE *file = fopen(path, "rb");
    if (file && fread(p, sizeof *p, 1, file) == 1) { fclose(file); return; }
    if (file) fclose(file);
    for (int i = 0; i < 128; i++) p->effects[i] = 1;
    p->animation = 1;
    p->mouse[0] = 6; p->mouse[1] = 10; p->mouse[2] = 1;
}

static void save(const Parameters *p)
{
    char path[512];
    state_path(path, sizeof path);
    FILE *file = fopen(path, "wb");
    if (file) { fwrite(p, sizeof *p, 1, file); fclose(file); }
}

BOOL SystemParametersInfoW(DWORD action, DWORD number, void *value, DWORD flags)
{
    Parameters p;
    load(&p);
    if (action == 3) memcpy(value, p.mouse, sizeof p.mouse);                      /* SPI_GETMOUSE */
    else if (action == 4) memcpy(p.mouse, value, sizeof p.mouse);                 /* SPI_SETMOUSE */
    else if (action == 0x48) ((int32_t *)value)[1] = p.animation;                 /* SPI_GETANIMATION */
    else if (action == 0x49) p.animation = ((int32_t *)value)[1];                 /* SPI_SETANIMATION */
    else if (action >= 0x1000 && action < 0x1100 && !(action & 1)) *(int32_t *)value = p.effects[(action - 0x1000) / 2];
    else if (action >= 0x1000 && action < 0x1100) p.effects[(action - 0x1000) / 2] = (int32_t)(intptr_t)value;
    else return 1;
    if (action & 1 || action == 4) save(&p);
    return 1;
}
ALIAS(SystemParametersInfo, SystemParametersInfoW)
