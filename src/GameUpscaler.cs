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
    private readonly OverlayWindow window = new();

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
            window.Show(enlarged, new Point(screen.X + (screen.Width - output.Width) / 2, screen.Y + (screen.Height - output.Height) / 2));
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

    private UpscaleState Hide(UpscaleState state)
    {
        window.Hide();
        return state;
    }

    public void Dispose() => window.Dispose();

    private static class Native
    {
        [DllImport("user32.dll")] public static extern nint SetThreadDpiAwarenessContext(nint context);
        [DllImport("user32.dll")] public static extern bool PrintWindow(nint window, nint dc, int flags);
    }
}
