/*
 * Checks FrameBenchmark.Read on CSV files written to temporary paths, and the frame collector that
 * takes a header and rows one line at a time and reports pacing for the second up to a given clock
 * time. The benchmark tests cover grouping by process and swap chain, the order of the results,
 * averages and percentiles, older header names, skipped rows and rejected files. The pacing tests
 * trace presented and displayed rates, dropped frames and the 95th percentile through rows with
 * known timings.
 */
namespace SelteVik.Tests;

public class FrameTests
{
    /// <summary>
    /// Writes the lines to a new temporary file and returns its path; each caller deletes it in
    /// finally.
    /// </summary>
    private static string Csv(params string[] lines)
    {
        var file = Path.GetTempFileName();
        File.WriteAllLines(file, lines);
        return file;
    }

    [Fact]
    public void BenchmarkReadsOneResultPerProcessAndSwapChainMostSamplesFirst()
    {
        var rows = new List<string> { "Application,ProcessID,SwapChainAddress,Runtime,MsBetweenPresents" };
        // The game: 99 frames of 10 ms and one of 40 ms; a second swap chain of 20 ms frames.
        rows.AddRange(Enumerable.Repeat("game.exe,42,0x1,DXGI,10", 99));
        rows.Add("game.exe,42,0x1,DXGI,40");
        rows.AddRange(Enumerable.Repeat("game.exe,42,0x2,DXGI,20", 3));
        var file = Csv([.. rows]);
        try
        {
            var results = FrameBenchmark.Read(file);
            // One result per process and swap chain, the one with the most samples first: 100
            // frames come before 3.
            Assert.Equal(2, results.Count);
            var main = results[0];
            Assert.Equal(("game.exe", 42, "0x1", 100), (main.Application, main.ProcessId, main.SwapChain, main.Samples));
            // (99 × 10 + 40) / 100 = 10.3 ms per frame on average, so 1000 / 10.3 ≈ 97.09 fps.
            Assert.Equal(1000 / 10.3, main.AverageFps, 6);
            // The single 40 ms frame lies above the 99th percentile of 100 samples, so P99 stays
            // at 10 ms.
            Assert.Equal(10, main.P99Ms);
            // 20 ms frames give 1000 / 20 = 50 fps.
            Assert.Equal((50d, 20d, 3), (results[1].AverageFps, results[1].P99Ms, results[1].Samples));
        }
        finally { File.Delete(file); }
    }

    [Fact]
    public void BenchmarkReadsVersionOneHeadersSkipsBadRowsAndRejectsOtherFiles()
    {
        // Rows with an interval of 0 or NA, and the two-field row, are skipped, so only the 16 ms
        // row counts; the lowercase msBetweenPresents header is still read.
        var file = Csv("Application,ProcessID,SwapChainAddress,Runtime,SyncInterval,PresentFlags,Dropped,TimeInSeconds,msInPresentAPI,msBetweenPresents",
            "old.exe,7,0xA,DXGI,1,0,0,0.1,0.2,0", "old.exe,7,0xA,DXGI,1,0,0,0.2,0.2,16", "old.exe,7,0xA,DXGI,1,0,0,0.3,0.2,NA", "old.exe,7");
        var other = Csv("Name,Value", "a,1");
        try
        {
            var result = Assert.Single(FrameBenchmark.Read(file));
            Assert.Equal((1, 16d), (result.Samples, result.P99Ms));
            // A file without the expected columns throws rather than returning no results.
            Assert.Throws<InvalidDataException>(() => FrameBenchmark.Read(other));
        }
        finally { File.Delete(file); File.Delete(other); }
    }

    [Fact]
    public void PacingCoversTheLastSecondOfFrames()
    {
        var frames = new PresentMonFrames();
        frames.Add("Application,ProcessID,SwapChainAddress,PresentRuntime,CPUStartQPCTime,MsBetweenPresents,DisplayedTime");
        // A stale frame, then 11 frames 10 ms apart: every other one shown for 20 ms, except one
        // shown for 40 ms, and one not shown.
        frames.Add("game.exe,42,0x1,DXGI,4000,10,20");
        // Rows at 5000 to 5100 in steps of 10: i = 4 shown for 40 ms, odd i shown for 0, i = 10
        // NA, and the rest shown for 20 ms.
        for (int i = 0; i <= 10; i++)
            frames.Add($"game.exe,42,0x1,DXGI,{5000 + i * 10},10,{(i == 4 ? "40" : i % 2 == 1 ? "0" : i == 10 ? "NA" : "20")}");
        // The second before 5100 starts at 4100, so the row at 4000 falls outside and 11 frames
        // remain.
        var reading = frames.GetPacing(5100)!.Value;
        Assert.Equal(11, reading.Total);
        // Five zero rows and one NA row were not shown.
        Assert.Equal(6, reading.Dropped);
        // 10 ms between presents gives 100 fps.
        Assert.Equal(100, reading.PresentedFps!.Value, 6);
        // The shown frames i = 0, 2, 4, 6, 8 last 20, 20, 40, 20, 20 ms: 120 / 5 = 24 ms, so 1000
        // / 24 fps.
        Assert.Equal(1000 / 24d, reading.DisplayedFps!.Value, 6);
        Assert.Equal(40, reading.P95FrameMs);
        // No frame falls between 6000 and 7000, so there is no reading.
        Assert.Null(frames.GetPacing(7000));
    }

    [Fact]
    public void PacingIgnoresRowsBeforeTheHeaderAndTheClockIsInMilliseconds()
    {
        var frames = new PresentMonFrames();
        // Rows that come before a header are ignored, so there is still nothing to report.
        frames.Add("game.exe,42,0x1,DXGI,5000,10,20");
        Assert.Null(frames.GetPacing(5000));
        // This header gives the start time directly in milliseconds.
        frames.Add("Application,ProcessID,SwapChainAddress,CPUStartQPCTimeInMs,DisplayedTime");
        frames.Add("game.exe,42,0x1,5000,NA");
        var reading = frames.GetPacing(5000)!.Value;
        // The one frame was not shown, and with no MsBetweenPresents column neither rate can be
        // worked out, so both are null.
        Assert.Equal((1, 1, (double?)null, (double?)null), (reading.Total, reading.Dropped, reading.DisplayedFps, reading.PresentedFps));
        // Frequency × 5 / 2 ticks is 2.5 seconds, which is 2500 ms.
        Assert.Equal(2500, PresentMonFrames.ClockMilliseconds(System.Diagnostics.Stopwatch.Frequency * 5 / 2));
    }
}
