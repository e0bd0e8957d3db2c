using System.Diagnostics;
using System.Globalization;

namespace SelteVik;

/// <summary>Frame pacing over the last second: FPS presented and shown, P95 time on screen, frames not shown.</summary>
internal readonly record struct FramePacingReading(double? PresentedFps, double? DisplayedFps, double? P95FrameMs, int Dropped, int Total);

/// <summary>
/// The frames one PresentMon run prints, fed line by line from its output thread and read from
/// the UI thread. Times are PresentMon's --qpc_time_ms column: the performance counter in ms.
/// </summary>
internal sealed class PresentMonFrames
{
    // Readings cover the frames that started in the last second.
    private const long Window = 1000;
    private readonly List<(double Start, double? Shown)> frames = [];
    private int start = -1, shown = -1;

    /// <summary>A Stopwatch timestamp (the performance counter) on PresentMon's millisecond clock.</summary>
    public static long ClockMilliseconds(long timestamp) => timestamp * 1000 / Stopwatch.Frequency;

    public void Add(string line)
    {
        var cells = line.Split(',');
        lock (frames)
        {
            // The header names the columns: the start time (CPUStartQPCTime, or CPUStartQPCTimeInMs
            // in some versions) and DisplayedTime, "NA" for a frame that was never shown.
            if (cells[0] == "Application")
            {
                start = Array.FindIndex(cells, c => c.StartsWith("CPUStartQPCTime"));
                shown = Array.IndexOf(cells, "DisplayedTime");
                return;
            }
            if (start < 0 || shown < 0 || cells.Length <= Math.Max(start, shown)
                || !double.TryParse(cells[start], NumberStyles.Float, CultureInfo.InvariantCulture, out var time)) return;
            frames.Add((time, double.TryParse(cells[shown], NumberStyles.Float, CultureInfo.InvariantCulture, out var ms) ? ms : null));
            // Frames a second older than the newest are never read again.
            frames.RemoveAll(f => f.Start <= time - Window);
        }
    }

    /// <summary>The pacing of the frames that started in the second before time, or null when there are none.</summary>
    public FramePacingReading? GetPacing(long time)
    {
        lock (frames)
        {
            var recent = frames.Where(f => f.Start > time - Window && f.Start <= time).ToList();
            if (recent.Count == 0) return null;
            var onScreen = recent.Where(f => f.Shown > 0).Select(f => f.Shown!.Value).ToList();
            // Rates come from the frames' own spacing, so frames PresentMon has not printed yet
            // don't lower them.
            var span = recent[^1].Start - recent[0].Start;
            return new(recent.Count > 1 && span > 0 ? (recent.Count - 1) * 1000 / span : null,
                onScreen.Count > 0 ? 1000 / onScreen.Average() : null,
                onScreen.Count > 0 ? FrameBenchmark.Percentile(onScreen, .95) : null,
                recent.Count - onScreen.Count, recent.Count);
        }
    }
}
