using System.Runtime.InteropServices;

namespace SelteVik;

/// <summary>
/// A topmost window that shows an image over a game: click-through and never taking focus, the
/// way GameFilterOverlay shows its lens. The upscaler and the performance overlay draw through it.
/// </summary>
internal sealed class OverlayWindow : IDisposable
{
    private const int WindowPopup = unchecked((int)0x80000000), ExTopmost = 0x00000008, ExTransparent = 0x00000020,
        ExToolWindow = 0x00000080, ExLayered = 0x00080000, ExNoActivate = 0x08000000,
        HideWindow = 0, ShowNoActivate = 4, UpdateOpaque = 4;
    private nint host;
    private bool showing;

    /// <summary>Shows the image at a position in physical screen pixels.</summary>
    public void Show(Bitmap image, Point position)
    {
        // -4 is the per-monitor aware v2 context, so the window is placed in physical pixels.
        var awareness = Native.SetThreadDpiAwarenessContext(-4);
        var bitmap = image.GetHbitmap();
        var dc = Native.CreateCompatibleDC(0);
        var old = Native.SelectObject(dc, bitmap);
        try
        {
            if (host == 0)
                host = Native.CreateWindowEx(ExToolWindow | ExLayered | ExTransparent | ExNoActivate | ExTopmost,
                    "Static", "", WindowPopup, 0, 0, 1, 1, 0, 0, 0, 0);
            var size = image.Size;
            var origin = Point.Empty;
            var blend = 0;
            // An opaque update moves, sizes and fills the window in one call.
            if (host == 0 || !Native.UpdateLayeredWindow(host, 0, ref position, ref size, dc, ref origin, 0, ref blend, UpdateOpaque))
                throw new InvalidOperationException(L.T("Windows tidak dapat memaparkan tetingkap di atas game."));
        }
        finally
        {
            Native.SelectObject(dc, old);
            Native.DeleteDC(dc);
            Native.DeleteObject(bitmap);
            if (awareness != 0) Native.SetThreadDpiAwarenessContext(awareness);
        }
        if (!showing) Native.ShowWindow(host, ShowNoActivate);
        showing = true;
    }

    public void Hide()
    {
        // Hides only when shown, so repeated misses do nothing.
        if (showing) Native.ShowWindow(host, HideWindow);
        showing = false;
    }

    public void Dispose()
    {
        if (host != 0) Native.DestroyWindow(host);
        host = 0;
        showing = false;
    }

    private static class Native
    {
        [DllImport("user32.dll")] public static extern nint SetThreadDpiAwarenessContext(nint context);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern nint CreateWindowEx(int extendedStyle, string className, string title,
            int style, int x, int y, int width, int height, nint parent, nint menu,
            nint instance, nint parameter);
        [DllImport("user32.dll")] public static extern bool DestroyWindow(nint window);
        [DllImport("user32.dll")] public static extern bool ShowWindow(nint window, int command);
        [DllImport("user32.dll")]
        public static extern bool UpdateLayeredWindow(nint window, nint screenDc, ref Point position, ref Size size,
            nint sourceDc, ref Point sourceOrigin, int colorKey, ref int blend, int flags);
        [DllImport("gdi32.dll")] public static extern nint CreateCompatibleDC(nint dc);
        [DllImport("gdi32.dll")] public static extern nint SelectObject(nint dc, nint item);
        [DllImport("gdi32.dll")] public static extern bool DeleteDC(nint dc);
        [DllImport("gdi32.dll")] public static extern bool DeleteObject(nint item);
    }
}
