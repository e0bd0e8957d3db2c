namespace SelteVik.Tests;

public class StartupManagerTests : IDisposable
{
    private const string Run = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string Approved = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run";
    private readonly string name = "SelteVikTest-" + Guid.NewGuid().ToString("N");

    public void Dispose()
    {
        using (var run = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(Run, true)) run?.DeleteValue(name, false);
        using (var approved = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(Approved, true)) approved?.DeleteValue(name, false);
    }

    [Fact]
    public void SetEnabledSwitchesARunEntryOffAndOnWithoutRemovingIt()
    {
        using (var run = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(Run)) run.SetValue(name, @"""C:\Apps\test.exe"" --tray");
        var item = Assert.Single(StartupManager.List(), i => i.Name == name);
        Assert.True(item.Enabled);
        Assert.Equal(@"""C:\Apps\test.exe"" --tray", item.Command);

        StartupManager.SetEnabled(item, false);
        Assert.False(StartupManager.List().Single(i => i.Name == name).Enabled);
        using (var approved = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(Approved))
            Assert.Equal(3, ((byte[])approved!.GetValue(name)!)[0]);

        StartupManager.SetEnabled(item, true);
        Assert.True(StartupManager.List().Single(i => i.Name == name).Enabled);
    }

    [Fact]
    public void TheLauncherSwitchOfTheAppOptimizerUsesTheStartupApprovedValue()
    {
        using (var run = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(Run)) run.SetValue(name, @"C:\Steam\steam.exe -silent");
        var tweak = Assert.Single(AppOptimizer.List(), t => t.App == "Steam" && t.Title == "Jangan buka bersama Windows");
        Assert.False(tweak.On);

        tweak.Set(true);
        Assert.True(tweak.On);
        Assert.False(StartupManager.List().Single(i => i.Name == name).Enabled);

        tweak.Set(false);
        Assert.False(tweak.On);
    }
}
