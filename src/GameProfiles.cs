using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace SelteVik;

/// <summary>
/// The game profiles: each gives its exe High CPU and I/O priority, the high-performance GPU and
/// Fullscreen Optimizations off, kept in a JSON file of the app folder.
/// </summary>
internal sealed class GameProfiles(string file)
{
    private const string Ifeo = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Image File Execution Options\";
    private const string GpuKey = @"Software\Microsoft\DirectX\UserGpuPreferences";
    private const string LayersKey = @"Software\Microsoft\Windows NT\CurrentVersion\AppCompatFlags\Layers";
    private const string NoFso = "DISABLEDXMAXIMIZEDWINDOWEDMODE";
    // PerfOptions value 3 is High for both CpuPriorityClass and IoPriority.
    private const int High = 3;

    public List<GameProfile> Load() =>
        File.Exists(file) ? JsonSerializer.Deserialize<List<GameProfile>>(File.ReadAllText(file)) ?? [] : [];

    public GameProfile Add(string path)
    {
        var list = Load();
        // A game already profiled keeps its first record, whose earlier values are the real ones.
        if (list.FirstOrDefault(p => p.Exe.Equals(path, StringComparison.OrdinalIgnoreCase)) is { } existing) return existing;
        using var perf = Registry.LocalMachine.CreateSubKey(Ifeo + Path.GetFileName(path) + @"\PerfOptions");
        using var gpu = Registry.CurrentUser.CreateSubKey(GpuKey);
        using var layers = Registry.CurrentUser.CreateSubKey(LayersKey);
        var profile = new GameProfile
        {
            Name = Path.GetFileNameWithoutExtension(path),
            Exe = path,
            CpuPriorityClass = perf.GetValue("CpuPriorityClass") as int?,
            IoPriority = perf.GetValue("IoPriority") as int?,
            GpuPreference = gpu.GetValue(path) as string,
            Layers = layers.GetValue(path) as string,
        };
        perf.SetValue("CpuPriorityClass", High, RegistryValueKind.DWord);
        perf.SetValue("IoPriority", High, RegistryValueKind.DWord);
        // GpuPreference=2 is the high-performance GPU; other settings in the value stay.
        gpu.SetValue(path, Regex.Replace(profile.GpuPreference ?? "", @"GpuPreference=\d+;", "") + "GpuPreference=2;");
        // Layers hold space-separated flags after "~ ", which marks them as set by the user.
        if (!(profile.Layers ?? "").Split(' ').Contains(NoFso))
            layers.SetValue(path, (profile.Layers is { Length: > 0 } old ? old : "~") + " " + NoFso);
        list.Add(profile);
        Save(list);
        return profile;
    }

    public void Remove(GameProfile profile)
    {
        var perfPath = Ifeo + Path.GetFileName(profile.Exe) + @"\PerfOptions";
        using (var perf = Registry.LocalMachine.CreateSubKey(perfPath))
        {
            Restore(perf, "CpuPriorityClass", profile.CpuPriorityClass);
            Restore(perf, "IoPriority", profile.IoPriority);
        }
        // Keys the profile created are dropped again once nothing is left in them.
        DeleteIfEmpty(perfPath);
        DeleteIfEmpty(Ifeo + Path.GetFileName(profile.Exe));
        using (var gpu = Registry.CurrentUser.CreateSubKey(GpuKey)) Restore(gpu, profile.Exe, profile.GpuPreference);
        using (var layers = Registry.CurrentUser.CreateSubKey(LayersKey)) Restore(layers, profile.Exe, profile.Layers);
        Save(Load().Where(p => !p.Exe.Equals(profile.Exe, StringComparison.OrdinalIgnoreCase)).ToList());
    }

    public void SetAffinity(GameProfile profile, int index) => Update(profile, p => p.Affinity = index);

    /// <summary>QoS on adds a policy that marks the exe's traffic DSCP 46 (expedited); off removes it.</summary>
    public void SetQos(GameProfile profile, bool on)
    {
        var name = ("SelteVik " + Path.GetFileName(profile.Exe)).Replace("'", "''");
        var exe = Path.GetFileName(profile.Exe).Replace("'", "''");
        // The old policy goes first, so turning on again after a lost record does not fail on a duplicate.
        Shell.Run(Shell.PowerShell(
            $"Get-NetQosPolicy -Name '{name}' -ErrorAction SilentlyContinue | Remove-NetQosPolicy -Confirm:$false; " +
            (on ? $"New-NetQosPolicy -Name '{name}' -AppPathNameMatchCondition '{exe}' -DSCPAction 46 -NetworkProfile All | Out-Null" : "")));
        Update(profile, p => p.Qos = on);
    }

    private void Update(GameProfile profile, Action<GameProfile> change)
    {
        var list = Load();
        foreach (var p in list.Where(p => p.Exe.Equals(profile.Exe, StringComparison.OrdinalIgnoreCase))) change(p);
        Save(list);
        // The caller's object stays in step, as the page keeps using it until it reloads.
        change(profile);
    }

    private void Save(List<GameProfile> list)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(file))!);
        File.WriteAllText(file, JsonSerializer.Serialize(list));
    }

    private static void Restore(RegistryKey key, string name, object? old)
    {
        if (old is null) key.DeleteValue(name, false);
        else key.SetValue(name, old);
    }

    private static void DeleteIfEmpty(string path)
    {
        using (var key = Registry.LocalMachine.OpenSubKey(path))
            if (key is null || key.ValueCount > 0 || key.SubKeyCount > 0) return;
        Registry.LocalMachine.DeleteSubKey(path, false);
    }
}
