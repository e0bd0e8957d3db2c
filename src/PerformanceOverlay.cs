using System.Diagnostics;

namespace SelteVik;

/// <summary>The corners of the game window, in the order of the Mod Game page's positions combo.</summary>
internal enum OverlayCorner { TopLeft, TopRight, BottomLeft, BottomRight }

/// <summary>
/// Draws FPS (from PresentMon when it is installed) and CPU, GPU and RAM load in a corner of the
/// game while it is in the foreground.
/// </summary>
internal sealed class PerformanceOverlay : IDisposable
{
    // Space between the game's edge and the panel, in pixels.
    private const int Margin = 12;
    private readonly GameWindowTarget target;
    private readonly OverlayWindow window = new();
    private readonly PresentMonSession? frames;
    private readonly SystemMonitor system = new();
    private readonly GpuMonitor gpu = new();
    private readonly Font font = new("Segoe UI", 11f, FontStyle.Bold);
    private string[] lines = [];
    private long readAt;

    public PerformanceOverlay(GameWindowTarget target)
    {
        this.target = target;
        // Without PresentMon the overlay still shows the system readings.
        try { frames = new(target.ProcessId); }
        catch (Exception e) when (e is IOException or InvalidOperationException or System.ComponentModel.Win32Exception or UnauthorizedAccessException)
        {
            Perf.Mark("Performance overlay PresentMon: " + e.Message);
        }
    }

    public bool FrameSourceAvailable => frames is { HasExited: false };
    public bool TargetIsOpen => target.IsOpen;

    /// <summary>Draws the panel in the corner; false while the game is not in the foreground.</summary>
    public bool Render(OverlayCorner corner)
    {
        if (!target.TryGetForegroundClientBounds(out var bounds))
        {
            window.Hide();
            return false;
        }
        Read();
        var lineHeight = font.Height + 2;
        using var panel = new Bitmap(130, lines.Length * lineHeight + 12);
        using (var graphics = Graphics.FromImage(panel))
        {
            graphics.Clear(Color.FromArgb(24, 24, 28));
            graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
            for (int i = 0; i < lines.Length; i++)
                graphics.DrawString(lines[i], font, Brushes.White, 8, 6 + i * lineHeight);
        }
        var x = corner is OverlayCorner.TopLeft or OverlayCorner.BottomLeft ? bounds.Left + Margin : bounds.Right - Margin - panel.Width;
        var y = corner is OverlayCorner.TopLeft or OverlayCorner.TopRight ? bounds.Top + Margin : bounds.Bottom - Margin - panel.Height;
        window.Show(panel, new Point(x, y));
        return true;
    }

    /// <summary>
    /// The panel's lines: FPS, CPU, GPU and RAM. The readings change once a second, which is how
    /// often the counters have a new value; the first call reads them at once.
    /// </summary>
    internal string[] Read()
    {
        if (lines.Length == 0 || Environment.TickCount64 - readAt >= 1000)
        {
            readAt = Environment.TickCount64;
            var fps = FrameSourceAvailable ? frames!.Frames.GetPacing(PresentMonFrames.ClockMilliseconds(Stopwatch.GetTimestamp()))?.PresentedFps : null;
            var usage = gpu.Read().Usage;
            lines =
            [
                "FPS  " + (fps is { } f ? $"{f:F0}" : "—"),
                $"CPU  {system.Sample().Cpu:P0}",
                "GPU  " + (usage is { } u ? $"{u:P0}" : "—"),
                $"RAM  {SystemMonitor.Ram().Used:P0}",
            ];
        }
        return lines;
    }

    /// <summary>Hides and destroys the panel; only the thread that made it, the UI thread, can.</summary>
    public void CloseWindow() => window.Dispose();

    public void Dispose()
    {
        window.Dispose();
        frames?.Dispose();
        gpu.Dispose();
        font.Dispose();
    }
}
