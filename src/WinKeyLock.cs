using System;
using System.Runtime.InteropServices;

namespace SelteVik;

/// <summary>
/// Blocks the left and right Windows keys (VK_LWIN/VK_RWIN, 91/92) with a low-level
/// keyboard hook while enabled. No changes are made to the registry or Windows settings.
/// </summary>
internal sealed class WinKeyLock : IDisposable
{
    private delegate nint HookProc(int code, nint wParam, nint lParam);
    [DllImport("user32.dll", SetLastError = true)]
    private static extern nint SetWindowsHookEx(int id, HookProc callback, nint module, uint thread);
    [DllImport("user32.dll")]
    private static extern bool UnhookWindowsHookEx(nint hook);
    [DllImport("user32.dll")]
    private static extern nint CallNextHookEx(nint hook, int code, nint wParam, nint lParam);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern nint GetModuleHandle(string? name);

    /// <summary>
    /// The native hook only holds a function pointer; without this field the delegate could be
    /// collected while still hooked.
    /// </summary>
    private readonly HookProc callback; // keep a reference so that the delegate is not garbage collected
    private nint hook;

    public WinKeyLock() => callback = Callback;
    public bool Enabled => hook != 0;

    public void Enable()
    {
        if (hook != 0) return;
        // A low-level hook is called on this thread, so the thread needs a message loop for keys
        // to keep flowing.
        hook = SetWindowsHookEx(13, callback, GetModuleHandle(null), 0); // WH_KEYBOARD_LL
    }

    public void Disable()
    {
        if (hook == 0) return;
        UnhookWindowsHookEx(hook);
        hook = 0;
    }

    private nint Callback(int code, nint wParam, nint lParam)
    {
        // A nonzero return swallows the key; negative codes must always be passed on unprocessed.
        if (code >= 0 && Marshal.ReadInt32(lParam) is 91 or 92) return 1; // KBDLLHOOKSTRUCT.vkCode
        return CallNextHookEx(hook, code, wParam, lParam);
    }

    public void Dispose() => Disable();
}
