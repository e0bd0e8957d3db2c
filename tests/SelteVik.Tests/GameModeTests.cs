using System.Diagnostics;

namespace SelteVik.Tests;

public class GameModeTests : IDisposable
{
    private readonly string folder = Path.Combine(Path.GetTempPath(), "seltevik-game-" + Guid.NewGuid().ToString("N"));

    public GameModeTests() => Directory.CreateDirectory(folder);

    public void Dispose() => Directory.Delete(folder, true);

    [Fact]
    public void ACrashedSessionIsUndoneFromItsStateFileOnTheNextStart()
    {
        // A background app of the card's list, played here by a copy of sleep named Spotify.
        var spotify = Path.Combine(folder, "Spotify");
        // Copied rather than linked, so the process runs under this file name.
        File.Copy("/bin/sleep", spotify);
        Process.Start("chmod", $"+x \"{spotify}\"")!.WaitForExit();
        // 60 s keeps it alive through the test. The finally block kills it.
        using var app = Process.Start(spotify, "60")!;
        try
        {
            var state = Path.Combine(folder, "gamemode-state.json");
            var booster = new GameBooster { StateFile = state };
            // Only the apps step is on, so the priority is the one change to undo.
            booster.Start(apps: true, services: false, eco: false, isolate: false);
            Assert.True(booster.Active && File.Exists(state));
            // Refresh drops cached process data so PriorityClass is read afresh.
            app.Refresh();
            Assert.Equal(ProcessPriorityClass.BelowNormal, app.PriorityClass);

            // The program dies here; the next one finds the state file.
            var next = new GameBooster { StateFile = state };
            // A non-null result means a session was undone. Its state file is deleted as well.
            Assert.NotNull(next.RecoverPreviousSession());
            app.Refresh();
            Assert.Equal(ProcessPriorityClass.Normal, app.PriorityClass);
            Assert.False(File.Exists(state));
            // A second call finds no file and returns null, so recovery happens only once.
            Assert.Null(next.RecoverPreviousSession());
        }
        finally { app.Kill(); }
    }

    [Fact]
    public void ALagReportSurvivesTheFileAndABrokenFileReadsAsNone()
    {
        var file = Path.Combine(folder, "lag-report.json");
        var report = new LagReport(new DateTime(2026, 1, 1, 20, 0, 0), new DateTime(2026, 1, 1, 21, 0, 0), 120, 3,
            [new LagCulprit("MsMpEng", 9, 0.4, 0.2, 300_000_000)]);
        LagMonitor.Save(file, report);
        var loaded = LagMonitor.Load(file)!;
        // These fields and the culprit records must match after the round trip.
        Assert.Equal((report.Start, report.Samples, report.RamPressure), (loaded.Start, loaded.Samples, loaded.RamPressure));
        Assert.Equal(report.Culprits, loaded.Culprits);

        File.WriteAllText(file, "{rosak");
        // A corrupt file and a missing file both load as null instead of throwing.
        Assert.Null(LagMonitor.Load(file));
        Assert.Null(LagMonitor.Load(Path.Combine(folder, "tiada.json")));
    }

    [Fact]
    public void AdviceNamesTheCauseByProcessNameAndFallsBackForOthers()
    {
        Assert.Contains("Windows Defender", LagMonitor.Advice("MsMpEng"));
        Assert.Contains("Windows Update", LagMonitor.Advice("TiWorker"));
        Assert.Contains("Pelayar", LagMonitor.Advice("chrome"));
        // A process name with no advice of its own gets the general one.
        Assert.Contains("halaman Permulaan", LagMonitor.Advice("sesuatu"));
    }
}
