using Microsoft.Win32;

namespace SelteVik.Tests;

// The QoS test changes PATH for the whole process, so these run while nothing else does.
[CollectionDefinition(nameof(GameProfileTests), DisableParallelization = true)]
public class GameProfileCollection;

[Collection(nameof(GameProfileTests))]
public class GameProfileTests : IDisposable
{
    private const string Perf = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Image File Execution Options\";
    private const string Gpu = @"Software\Microsoft\DirectX\UserGpuPreferences";
    private const string Layers = @"Software\Microsoft\Windows NT\CurrentVersion\AppCompatFlags\Layers";
    private readonly string folder = Path.Combine(Path.GetTempPath(), "seltevik-profiles-" + Guid.NewGuid().ToString("N"));
    private readonly string exe;
    private readonly GameProfiles profiles;

    public GameProfileTests()
    {
        // A unique exe name keeps this test's keys apart from any other's. The file itself is
        // never created.
        exe = Path.Combine(folder, "game" + Guid.NewGuid().ToString("N") + ".exe");
        profiles = new GameProfiles(Path.Combine(folder, "profiles.json"));
    }

    /// <summary>
    /// Null when either the key or the value is missing.
    /// </summary>
    private object? Value(RegistryKey root, string key, string name)
    {
        using var open = root.OpenSubKey(key);
        return open?.GetValue(name);
    }

    [Fact]
    public void AddGivesTheExeItsSettingsAndRemovePutsBackWhatWasThere()
    {
        // The GPU preference and a layer flag were set before; the priorities were not.
        using (var gpu = Registry.CurrentUser.CreateSubKey(Gpu)) gpu.SetValue(exe, "SwapEffectUpgradeEnable=1;GpuPreference=1;");
        using (var layers = Registry.CurrentUser.CreateSubKey(Layers)) layers.SetValue(exe, "~ RUNASADMIN");

        var profile = profiles.Add(exe);
        Assert.Equal(Path.GetFileNameWithoutExtension(exe), profile.Name);
        // Priorities are keyed by file name alone, while the GPU and layer values are named by the
        // full path.
        Assert.Equal(3, Value(Registry.LocalMachine, Perf + Path.GetFileName(exe) + @"\PerfOptions", "CpuPriorityClass"));
        Assert.Equal(3, Value(Registry.LocalMachine, Perf + Path.GetFileName(exe) + @"\PerfOptions", "IoPriority"));
        // Only GpuPreference changes. The other settings in the string are kept.
        Assert.Equal("SwapEffectUpgradeEnable=1;GpuPreference=2;", Value(Registry.CurrentUser, Gpu, exe));
        // The flag is added after the existing layers rather than replacing them.
        Assert.Equal("~ RUNASADMIN DISABLEDXMAXIMIZEDWINDOWEDMODE", Value(Registry.CurrentUser, Layers, exe));
        // Adding the same game again keeps the first record.
        Assert.Equal(exe, profiles.Add(exe.ToUpperInvariant()).Exe);
        Assert.Single(profiles.Load());

        profiles.Remove(Assert.Single(profiles.Load()));
        Assert.Empty(profiles.Load());
        // The per-image key did not exist before, so it goes entirely.
        Assert.Null(Registry.LocalMachine.OpenSubKey(Perf + Path.GetFileName(exe)));
        Assert.Equal("SwapEffectUpgradeEnable=1;GpuPreference=1;", Value(Registry.CurrentUser, Gpu, exe));
        Assert.Equal("~ RUNASADMIN", Value(Registry.CurrentUser, Layers, exe));
    }

    [Fact]
    public void RemoveDeletesValuesThatWereNotThereAndKeepsTheOldPriorities()
    {
        // IoPriority exists beforehand but CpuPriorityClass does not.
        using (var perf = Registry.LocalMachine.CreateSubKey(Perf + Path.GetFileName(exe) + @"\PerfOptions")) perf.SetValue("IoPriority", 1);
        profiles.Remove(profiles.Add(exe));
        // A value that was absent is deleted, and one that existed keeps its old number.
        Assert.Null(Value(Registry.LocalMachine, Perf + Path.GetFileName(exe) + @"\PerfOptions", "CpuPriorityClass"));
        Assert.Equal(1, Value(Registry.LocalMachine, Perf + Path.GetFileName(exe) + @"\PerfOptions", "IoPriority"));
        // Neither value existed before, so both are deleted rather than emptied.
        Assert.Null(Value(Registry.CurrentUser, Gpu, exe));
        Assert.Null(Value(Registry.CurrentUser, Layers, exe));
    }

    [Fact]
    public void QosRunsThePolicyScriptAndAFailedRunChangesNothing()
    {
        var profile = profiles.Add(exe);
        var tools = Directory.CreateDirectory(Path.Combine(folder, "bin")).FullName;
        var path = Environment.GetEnvironmentVariable("PATH");
        try
        {
            // Without PowerShell the run fails and the profile stays off.
            Environment.SetEnvironmentVariable("PATH", tools);
            Assert.Throws<InvalidOperationException>(() => profiles.SetQos(profile, true));
            // The failed run must not save Qos as on.
            Assert.False(profiles.Load().Single().Qos);

            // A stand-in records the script it was given.
            var script = Path.Combine(tools, "script");
            // The script writes its last argument, the script text, to a file.
            File.WriteAllText(Path.Combine(tools, "powershell.exe"), $"#!/bin/sh\nfor a; do last=\"$a\"; done\nprintf '%s' \"$last\" > '{script}'\n");
            // Tools come first so its powershell.exe wins. The rest of PATH keeps chmod reachable.
            Environment.SetEnvironmentVariable("PATH", tools + Path.PathSeparator + path);
            Shell.Run(["chmod", "+x", Path.Combine(tools, "powershell.exe")]);
            profiles.SetQos(profile, true);
            // Both the record in hand and the saved file show Qos on.
            Assert.True(profile.Qos);
            Assert.True(profiles.Load().Single().Qos);
            Assert.Contains($"New-NetQosPolicy -Name 'SelteVik {Path.GetFileName(exe)}' -AppPathNameMatchCondition '{Path.GetFileName(exe)}' -DSCPAction 46", File.ReadAllText(script));
            profiles.SetQos(profile, false);
            Assert.False(profiles.Load().Single().Qos);
            // Turning QoS off sends a script that only removes.
            Assert.DoesNotContain("New-NetQosPolicy", File.ReadAllText(script));
            Assert.Contains("Remove-NetQosPolicy", File.ReadAllText(script));
        }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", path);
            // Removing the profile also puts back the registry values that Add changed.
            profiles.Remove(profile);
        }
    }

    public void Dispose()
    {
        // Runs even when a test fails midway. With false, missing values and keys raise no error.
        using (var gpu = Registry.CurrentUser.CreateSubKey(Gpu)) gpu.DeleteValue(exe, false);
        using (var layers = Registry.CurrentUser.CreateSubKey(Layers)) layers.DeleteValue(exe, false);
        Registry.LocalMachine.DeleteSubKeyTree(Perf + Path.GetFileName(exe), false);
        if (Directory.Exists(folder)) Directory.Delete(folder, true);
    }
}
