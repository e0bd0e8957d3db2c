namespace SelteVik.Tests;

[Collection("hosts file")]
public class UninstallTests : IDisposable
{
    private readonly string original = HostsFile.FilePath;
    private readonly string folder = Path.Combine(Path.GetTempPath(), "seltevik-data-" + Guid.NewGuid());

    public UninstallTests() => HostsFile.FilePath = Path.Combine(Path.GetTempPath(), "seltevik-hosts-" + Guid.NewGuid());

    public void Dispose()
    {
        File.Delete(HostsFile.FilePath);
        HostsFile.FilePath = original;
        if (Directory.Exists(folder)) Directory.Delete(folder, true);
    }

    [Fact]
    public void UninstallPutsTheBoostPlanAndHostsBackThenRemovesTheDataFolder()
    {
        Directory.CreateDirectory(folder);
        File.WriteAllLines(HostsFile.FilePath, ["127.0.0.1 localhost"]);
        HostsFile.Save(["ads.example.com"]);
        var calls = new List<string>();
        string Powercfg(string[] args)
        {
            calls.Add(string.Join(" ", args));
            return "Power Scheme GUID: 381b4222-f694-41f0-9685-ff5bb260df2e  (Balanced) *\n";
        }
        var session = new PowerSession(folder, Powercfg);
        session.Start();

        // schtasks is missing here, so that step fails and the rest still run.
        UninstallApp.Run(new TweakEngine(Path.Combine(folder, "journal.json"), []), session, folder);

        Assert.Equal("/setactive 381b4222-f694-41f0-9685-ff5bb260df2e", calls.Last());
        Assert.Equal(["127.0.0.1 localhost"], File.ReadAllLines(HostsFile.FilePath));
        Assert.False(Directory.Exists(folder));
    }
}
