using System.Globalization;

namespace SelteVik;

internal sealed record FrameBenchmarkResult(string Application, int ProcessId, string SwapChain, double AverageFps, double P99Ms, int Samples);

/// <summary>Reads a PresentMon CSV recording into one result per process and swap chain.</summary>
internal static class FrameBenchmark
{
    public static List<FrameBenchmarkResult> Read(string path)
    {
        using var reader = new StreamReader(path);
        // PresentMon 1.x writes msBetweenPresents and later versions MsBetweenPresents.
        var header = (reader.ReadLine() ?? "").Split(',').ToList();
        int Column(string name) => header.FindIndex(h => h.Trim().Equals(name, StringComparison.OrdinalIgnoreCase));
        int app = Column("Application"), process = Column("ProcessID"), chain = Column("SwapChainAddress"), between = Column("MsBetweenPresents");
        if (app < 0 || process < 0 || chain < 0 || between < 0)
            throw new InvalidDataException(L.T("Fail ini bukan rakaman CSV PresentMon."));
        var frames = new Dictionary<(string, int, string), List<double>>();
        for (var line = reader.ReadLine(); line != null; line = reader.ReadLine())
        {
            var cells = line.Split(',');
            // Short or unreadable rows and the zero interval of a swap chain's first frame are skipped.
            if (cells.Length <= Math.Max(Math.Max(app, process), Math.Max(chain, between))
                || !int.TryParse(cells[process], out var id)
                || !double.TryParse(cells[between], NumberStyles.Float, CultureInfo.InvariantCulture, out var ms) || ms <= 0) continue;
            var key = (cells[app], id, cells[chain]);
            if (!frames.TryGetValue(key, out var list)) frames[key] = list = [];
            list.Add(ms);
        }
        return [.. frames.Select(f => new FrameBenchmarkResult(f.Key.Item1, f.Key.Item2, f.Key.Item3,
                1000 / f.Value.Average(), Percentile(f.Value, .99), f.Value.Count))
            .OrderByDescending(r => r.Samples)];
    }

    /// <summary>The nearest-rank percentile: the smallest value at or above that share of the values.</summary>
    public static double Percentile(IEnumerable<double> values, double share)
    {
        var sorted = values.OrderBy(v => v).ToList();
        return sorted[Math.Max(0, (int)Math.Ceiling(share * sorted.Count) - 1)];
    }
}
