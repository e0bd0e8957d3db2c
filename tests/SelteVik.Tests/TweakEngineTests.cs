using Microsoft.Win32;

namespace SelteVik.Tests;

// Real catalog settings through the engine, in Mono's file-backed registry. Each test starts from
// the values absent (or at a known baseline) and leaves them as it found them.
public class TweakEngineTests : IDisposable
{
    private const string Index = @"HKLM\SOFTWARE\Policies\Microsoft\Windows\Windows Search";
    private const string Power = @"HKLM\SOFTWARE\Microsoft\Windows Search\Gather\Windows\SystemIndex";
    private const string Profile = @"HKLM\SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile";
    private const string GameBar = @"HKCU\Software\Microsoft\GameBar";
    private const string Games = Profile + @"\Tasks\Games";

    private readonly string folder = Path.Combine(Path.GetTempPath(), "seltevik-engine-" + Guid.NewGuid().ToString("N"));
    private readonly IReadOnlyList<Setting> catalog = SettingCatalog.All();

    public TweakEngineTests()
    {
        Clear();
        Write(Power, "RespectPowerModes", 0);
    }

    public void Dispose()
    {
        Clear();
        if (Directory.Exists(folder)) Directory.Delete(folder, true);
    }

    private static void Clear()
    {
        foreach (var (path, name) in new[] { (Index, "PreventIndexOnBattery"), (Power, "RespectPowerModes"), (Profile, "NetworkThrottlingIndex"), (GameBar, "AutoGameModeEnabled"), (Games, "Scheduling Category") })
        {
            using var key = RegOp.Open(path, true)!;
            key.DeleteValue(name, false);
        }
    }

    private static void Write(string path, string name, int value)
    {
        using var key = RegOp.Open(path, true)!;
        key.SetValue(name, value, RegistryValueKind.DWord);
    }

    private TweakEngine Engine() => new(Path.Combine(folder, "journal.json"), catalog);
    private Setting Named(string id) => catalog.Single(s => s.Id == id);

    [Fact]
    public void EnableWritesTheSettingAndDisablePutsBackWhatWasThere()
    {
        var engine = Engine();
        var search = Named("search-index");

        engine.Enable(search);
        Assert.Equal(1, RegOp.Read(Index, "PreventIndexOnBattery"));
        Assert.Equal(1, RegOp.Read(Power, "RespectPowerModes"));
        Assert.True(engine.IsApplied(search));

        engine.Disable(search);
        Assert.Null(RegOp.Read(Index, "PreventIndexOnBattery"));
        Assert.Equal(0, RegOp.Read(Power, "RespectPowerModes"));
        Assert.False(engine.IsApplied(search));
        Assert.Equal(0, engine.BackupCount);
    }

    private sealed class FailingOp : Op
    {
        public override void Apply() => throw new InvalidOperationException("rosak");
        public override void Restore(string? snapshot, bool hasSnapshot) { }
    }

    [Fact]
    public void AFailingOpRollsBackTheOpsBeforeItAndLeavesNoJournalEntry()
    {
        var engine = Engine();
        var real = Named("search-index");
        var broken = new Setting(real.Id, real.Category, real.Title, real.Detail, real.Tags, [.. real.Ops, new FailingOp()]);

        var error = Assert.Throws<InvalidOperationException>(() => engine.Enable(broken));
        Assert.Contains(real.Title, error.Message);
        Assert.Null(RegOp.Read(Index, "PreventIndexOnBattery"));
        Assert.Equal(0, RegOp.Read(Power, "RespectPowerModes"));
        Assert.Equal(0, engine.BackupCount);
    }

    [Fact]
    public void TheJournalSurvivesARestartAndRestoreAllUndoesEverything()
    {
        var before = Engine();
        foreach (var id in new[] { "search-index", "network-throttling", "gamemode" }) before.Enable(Named(id));
        Assert.Equal(unchecked((int)0xFFFFFFFF), RegOp.Read(Profile, "NetworkThrottlingIndex"));
        Assert.Equal(1, RegOp.Read(GameBar, "AutoGameModeEnabled"));

        var after = Engine();
        Assert.Equal(3, after.BackupCount);
        Assert.True(after.IsApplied(Named("gamemode")));
        Assert.Equal(3, after.RestoreAll());
        Assert.Null(RegOp.Read(Profile, "NetworkThrottlingIndex"));
        Assert.Null(RegOp.Read(GameBar, "AutoGameModeEnabled"));
        Assert.Equal(0, RegOp.Read(Power, "RespectPowerModes"));
        Assert.Equal(0, after.BackupCount);
    }

    [Fact]
    public void DisableWritesAnExpandableStringBackAsExpandable()
    {
        using (var key = RegOp.Open(Games, true)!) key.SetValue("Scheduling Category", "%Kategori%", RegistryValueKind.ExpandString);
        var engine = Engine();
        var priority = Named("game-priority");

        engine.Enable(priority);
        Assert.Equal("High", RegOp.Read(Games, "Scheduling Category"));
        engine.Disable(priority);
        using var after = RegOp.Open(Games)!;
        Assert.Equal(RegistryValueKind.ExpandString, after.GetValueKind("Scheduling Category"));
        Assert.Equal("%Kategori%", RegOp.Read(Games, "Scheduling Category"));
    }
}
