using System.Diagnostics;

namespace SelteVik;

/// <summary>
/// Runs Intel's PresentMon console tool, which the user installs beside SelteVik, once for the
/// game and, when asked, once for SelteVik's own output, and collects the frames each prints.
/// </summary>
internal sealed class PresentMonSession : IDisposable
{
    private static int sessions;
    private readonly string tool;
    private readonly List<(Process Process, string Name)> runs = [];

    public PresentMonFrames Frames { get; } = new();
    public PresentMonFrames? OutputFrames { get; }
    public bool HasExited => runs.Any(r => r.Process.HasExited);

    /// <param name="ownProcessId">SelteVik's own process, for its output frames; null watches the game only.</param>
    public PresentMonSession(uint processId, uint? ownProcessId = null)
    {
        // Release builds are named like PresentMon-2.3.1-x64.exe.
        tool = Directory.GetFiles(AppContext.BaseDirectory, "PresentMon*.exe").FirstOrDefault()
            ?? throw new FileNotFoundException(L.T("PresentMon tidak ditemui di sebelah SelteVik."));
        try
        {
            Start(processId, Frames);
            if (ownProcessId is { } own) Start(own, OutputFrames = new());
        }
        catch
        {
            Dispose();
            throw;
        }
    }

    private void Start(uint processId, PresentMonFrames frames)
    {
        // Each run needs its own trace session name to run beside the other.
        var name = $"SelteVik-{Environment.ProcessId}-{Interlocked.Increment(ref sessions)}";
        var process = new Process
        {
            StartInfo = new(tool, $"--process_id {processId} --output_stdout --qpc_time_ms --session_name {name} --stop_existing_session")
            {
                UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true,
            },
        };
        process.OutputDataReceived += (_, e) => { if (e.Data != null) frames.Add(e.Data); };
        process.Start();
        runs.Add((process, name));
        process.BeginOutputReadLine();
    }

    public void Dispose()
    {
        foreach (var (process, name) in runs)
        {
            using (process)
                try { process.Kill(); }
                catch (Exception e) when (e is InvalidOperationException or System.ComponentModel.Win32Exception) { }
            // A killed run leaves its trace session behind; PresentMon itself ends it.
            try { Shell.Run([tool, "--terminate_existing_session", "--session_name", name], tolerant: true, timeoutMs: 10_000); }
            catch (Exception e) when (e is InvalidOperationException or TimeoutException) { }
        }
        runs.Clear();
    }
}
