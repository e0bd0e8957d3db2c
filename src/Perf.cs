using System.Diagnostics;

namespace SelteVik;

/// <summary>
/// Start-up timing marks, off unless SELTEVIK_PERF is set; when on they are written to perf.log
/// in the app folder.
/// </summary>
internal static class Perf
{
    private static readonly Stopwatch clock = Stopwatch.StartNew();
    private static readonly List<string> marks = [];
    public static string? Folder { get; set; }
    public static bool Enabled { get; } = Environment.GetEnvironmentVariable("SELTEVIK_PERF") is { Length: > 0 };

    public static void Mark(string text)
    {
        if (!Enabled) return;
        lock (marks) marks.Add($"{clock.ElapsedMilliseconds,7} ms  {text}");
    }

    public static T Time<T>(string name, Func<T> work)
    {
        var watch = Stopwatch.StartNew();
        try { return work(); }
        finally { Mark($"{name}: {watch.ElapsedMilliseconds} ms"); }
    }

    public static void Time(string name, Action work) => Time(name, () => { work(); return 0; });

    public static async Task Done(string name, Task work)
    {
        var watch = Stopwatch.StartNew();
        try { await work; }
        finally { Mark($"{name} selesai: {watch.ElapsedMilliseconds} ms"); }
    }

    /// <summary>Appends the marks gathered so far under a heading and starts a new batch.</summary>
    public static void Flush(string heading)
    {
        if (!Enabled || Folder is null) return;
        lock (marks)
        {
            File.AppendAllLines(Path.Combine(Folder, "perf.log"), [$"== {heading} ({DateTime.Now:s})", .. marks]);
            marks.Clear();
        }
    }
}
