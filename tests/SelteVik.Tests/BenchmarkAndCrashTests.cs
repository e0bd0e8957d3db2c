namespace SelteVik.Tests;

public class BenchmarkAndCrashTests
{
    [Fact]
    public void BenchmarkHistoryKeepsTheNewestTwentyAndReadsABadFileAsEmpty()
    {
        var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".json");
        try
        {
            Assert.Empty(Benchmark.History(file));
            var results = Enumerable.Range(0, 25).Select(i => new BenchResult(new DateTime(2026, 1, 1).AddDays(i), i, i * 8, 12.5, "nota " + i)).ToList();
            Benchmark.Save(file, results);
            var history = Benchmark.History(file);
            Assert.Equal(results.Skip(5), history);

            File.WriteAllText(file, "{ rosak");
            Assert.Empty(Benchmark.History(file));
        }
        finally { File.Delete(file); }
    }

    [Fact]
    public void CrashTitlesAndAdviceFollowTheKindAndTheFaultingModule()
    {
        CrashEvent Event(string kind, string name = "game.exe", string detail = "") => new(DateTime.Now, kind, name, detail);

        Assert.Equal("Crash: game.exe", CrashAnalyzer.Title(Event("app")));
        Assert.Equal("Skrin biru (BSOD) 0x0000007e", CrashAnalyzer.Title(Event("bsod", "0x0000007e")));
        Assert.Equal("Ralat perkakasan (WHEA 19)", CrashAnalyzer.Title(Event("whea", "WHEA 19")));
        Assert.Equal("Pemacu GPU berhenti bertindak balas (TDR)", CrashAnalyzer.Title(Event("tdr")));
        Assert.Equal("lain", CrashAnalyzer.Title(Event("other", "lain")));

        Assert.StartsWith("Crash dalam pemacu GPU", CrashAnalyzer.Advice(Event("app", detail: "NVWGF2UMX.DLL · 0xc0000005")));
        Assert.StartsWith("Crash umum Windows", CrashAnalyzer.Advice(Event("app", detail: "ntdll.dll · 0xc0000374")));
        Assert.StartsWith("Sahkan fail game", CrashAnalyzer.Advice(Event("app", detail: "game.exe · 0xc0000005")));
        Assert.StartsWith("PC dimatikan tanpa shutdown", CrashAnalyzer.Advice(Event("power", detail: "ntdll")));
    }
}
