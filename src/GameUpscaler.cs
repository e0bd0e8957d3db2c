using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace SelteVik;

internal enum UpscaleState { WaitingForGame, LowerResolutionNeeded, WaitingForFrame, Active }

/// <summary>
/// Spatial upscaling of a windowed game: its client image is enlarged to the screen, sharpened,
/// and shown over the game in a click-through window that never takes focus.
/// </summary>
internal sealed class GameUpscaler(GameWindowTarget target) : IDisposable
{
    private const int WindowPopup = unchecked((int)0x80000000), ExTopmost = 0x00000008, ExTransparent = 0x00000020,
        ExToolWindow = 0x00000080, ExLayered = 0x00080000, ExNoActivate = 0x08000000,
        HideWindow = 0, ShowNoActivate = 4, UpdateOpaque = 4;
    private nint host;
    private bool showing;

    public Size SourceSize { get; private set; }
    public Size OutputSize { get; private set; }
    public bool TargetIsOpen => target.IsOpen;

    /// <summary>Draws one frame; strength 0 only enlarges, higher values sharpen more.</summary>
    public UpscaleState Render(float strength)
    {
        if (!target.TryGetForegroundClientBounds(out var bounds)) return Hide(UpscaleState.WaitingForGame);
        // -4 is the per-monitor aware v2 context, so the screen and the window share physical pixels.
        var awareness = Native.SetThreadDpiAwarenessContext(-4);
        try
        {
            var screen = Screen.FromHandle(target.Window).Bounds;
            // A game as large as the screen in either direction has nothing to enlarge.
            if (bounds.Width >= screen.Width || bounds.Height >= screen.Height) return Hide(UpscaleState.LowerResolutionNeeded);
            using var frame = new Bitmap(bounds.Width, bounds.Height, PixelFormat.Format32bppRgb);
            using (var graphics = Graphics.FromImage(frame))
            {
                var dc = graphics.GetHdc();
                // 3 is PW_CLIENTONLY | PW_RENDERFULLCONTENT, which also copies DirectX content.
                var copied = Native.PrintWindow(target.Window, dc, 3);
                graphics.ReleaseHdc(dc);
                if (!copied) return Hide(UpscaleState.WaitingForFrame);
            }
            if (strength > 0) Sharpen(frame, strength);
            // The image keeps its aspect ratio and is centred on the screen.
            var scale = Math.Min((double)screen.Width / bounds.Width, (double)screen.Height / bounds.Height);
            var output = new Size((int)(bounds.Width * scale), (int)(bounds.Height * scale));
            using var enlarged = new Bitmap(output.Width, output.Height, PixelFormat.Format32bppRgb);
            using (var graphics = Graphics.FromImage(enlarged))
            {
                graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
                graphics.DrawImage(frame, new Rectangle(Point.Empty, output));
            }
            Show(enlarged, new Point(screen.X + (screen.Width - output.Width) / 2, screen.Y + (screen.Height - output.Height) / 2));
            (SourceSize, OutputSize) = (bounds.Size, output);
            return UpscaleState.Active;
        }
        finally
        {
            if (awareness != 0) Native.SetThreadDpiAwarenessContext(awareness);
        }
    }

    /// <summary>
    /// A Laplacian sharpen: each channel gains strength times its difference from its four
    /// neighbours. It runs on the smaller game image, before enlarging, to keep each frame cheap.
    /// </summary>
    private static void Sharpen(Bitmap image, float strength)
    {
        var data = image.LockBits(new Rectangle(Point.Empty, image.Size), ImageLockMode.ReadWrite, PixelFormat.Format32bppRgb);
        try
        {
            int width = image.Width, height = image.Height, stride = data.Stride;
            var source = new byte[stride * height];
            Marshal.Copy(data.Scan0, source, 0, source.Length);
            var result = (byte[])source.Clone();
            for (int y = 1; y < height - 1; y++)
                for (int x = 1; x < width - 1; x++)
                    for (int c = 0, i = y * stride + x * 4; c < 3; c++, i++)
                    {
                        var edge = 4 * source[i] - source[i - 4] - source[i + 4] - source[i - stride] - source[i + stride];
                        result[i] = (byte)Math.Clamp(source[i] + strength * edge, 0, 255);
                    }
            Marshal.Copy(result, 0, data.Scan0, result.Length);
        }
        finally { image.UnlockBits(data); }
    }

    private void Show(Bitmap image, Point position)
    {
        if (host == 0)
        {
            host = Native.CreateWindowEx(ExToolWindow | ExLayered | ExTransparent | ExNoActivate | ExTopmost,
                "Static", "", WindowPopup, 0, 0, 1, 1, 0, 0, 0, 0);
            if (host == 0) throw Unavailable();
        }
        var bitmap = image.GetHbitmap();
        var dc = Native.CreateCompatibleDC(0);
        var old = Native.SelectObject(dc, bitmap);
        try
        {
            var size = image.Size;
            var origin = Point.Empty;
            var blend = 0;
            // An opaque update moves, sizes and fills the window in one call.
            if (!Native.UpdateLayeredWindow(host, 0, ref position, ref size, dc, ref origin, 0, ref blend, UpdateOpaque)) throw Unavailable();
        }
        finally
        {
            Native.SelectObject(dc, old);
            Native.DeleteDC(dc);
            Native.DeleteObject(bitmap);
        }
        if (!showing) Native.ShowWindow(host, ShowNoActivate);
        showing = true;
    }

    private UpscaleState Hide(UpscaleState state)
    {
        // Hides only when shown, so repeated misses do nothing.
        if (showing) Native.ShowWindow(host, HideWindow);
        showing = false;
        return state;
    }

    private static InvalidOperationException Unavailable() => new(L.T(
        "Windows tidak dapat menangkap tetingkap game ini untuk upscaling. Cuba mod bertetingkap dan semak sokongan pemacu grafik."));

    public void Dispose()
    {
        if (host != 0) Native.DestroyWindow(host);
        host = 0;
        showing = false;
    }

    private static class Native
    {
        [DllImport("user32.dll")] public static extern nint SetThreadDpiAwarenessContext(nint context);
        [DllImport("user32.dll")] public static extern bool PrintWindow(nint window, nint dc, int flags);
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
