/*
 * Finds visible, titled top-level windows owned by other processes and wraps each handle with its
 * process id and title. FindTargets builds these objects, and the upscaler later polls IsOpen and
 * TryGetForegroundClientBounds on the chosen one. Bounds come only while the window is in the
 * foreground, and the thread's DPI awareness is switched just for that query and then put back.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace SelteVik;

/// <summary>A top-level window of another process that the game pages can draw over.</summary>
internal sealed class GameWindowTarget
{
    public nint Window { get; }
    public uint ProcessId { get; }
    public string Title { get; }

    /// <summary>
    /// Private, so FindTargets is the only way to get an instance.
    /// </summary>
    private GameWindowTarget(nint window, uint processId, string title) =>
        (Window, ProcessId, Title) = (window, processId, title);

    public bool IsOpen => Native.IsWindow(Window);

    // The combo boxes show the title.
    public override string ToString() => Title;

    /// <summary>Visible top-level windows with a title that belong to other processes.</summary>
    public static IReadOnlyList<GameWindowTarget> FindTargets()
    {
        var targets = new List<GameWindowTarget>();
        // The callback returns true each time so enumeration runs over every window, and the list
        // is filled before EnumWindows returns.
        Native.EnumWindows((window, _) =>
        {
            Native.GetWindowThreadProcessId(window, out var processId);
            var title = new StringBuilder(256);
            // GetWindowText returns the copied length, so untitled windows give 0 and are skipped;
            // titles longer than the 256-character buffer come back cut short.
            if (Native.IsWindowVisible(window) && processId != Environment.ProcessId
                && Native.GetWindowText(window, title, title.Capacity) > 0)
                targets.Add(new(window, processId, title.ToString()));
            return true;
        }, 0);
        return targets;
    }

    /// <summary>True only while the window is in the foreground; bounds are its client area in physical screen pixels.</summary>
    public bool TryGetForegroundClientBounds(out Rectangle bounds)
    {
        bounds = Rectangle.Empty;
        // Returning false here lets the caller hide its overlay while the game is in the
        // background.
        if (Native.GetForegroundWindow() != Window) return false;
        // -4 is the per-monitor aware v2 context, so the bounds are physical pixels.
        var awareness = Native.SetThreadDpiAwarenessContext(-4);
        try
        {
            var origin = new Point();
            if (!Native.GetClientRect(Window, out var client) || !Native.ClientToScreen(Window, ref origin)) return false;
            // The client rect always starts at 0,0, so Right and Bottom are the width and height;
            // a 1280×720 client at screen point 100,50 gives bounds (100, 50, 1280, 720).
            bounds = new(origin.X, origin.Y, client.Right, client.Bottom);
            return bounds.Width > 0 && bounds.Height > 0;
        }
        finally
        {
            // A zero return means the switch failed, so there is no earlier context to restore.
            if (awareness != 0) Native.SetThreadDpiAwarenessContext(awareness);
        }
    }

    private static class Native
    {
        public delegate bool EnumWindowsProc(nint window, nint parameter);
        [DllImport("user32.dll")] public static extern bool EnumWindows(EnumWindowsProc callback, nint parameter);
        [DllImport("user32.dll")] public static extern bool IsWindow(nint window);
        [DllImport("user32.dll")] public static extern bool IsWindowVisible(nint window);
        [DllImport("user32.dll")] public static extern uint GetWindowThreadProcessId(nint window, out uint processId);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern int GetWindowText(nint window, StringBuilder text, int length);
        [DllImport("user32.dll")] public static extern nint GetForegroundWindow();
        [DllImport("user32.dll")] public static extern bool GetClientRect(nint window, out Rect rect);
        [DllImport("user32.dll")] public static extern bool ClientToScreen(nint window, ref Point point);
        [DllImport("user32.dll")] public static extern nint SetThreadDpiAwarenessContext(nint context);
        public struct Rect { public int Left, Top, Right, Bottom; }
    }
}
