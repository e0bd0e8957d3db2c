using Microsoft.Win32;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace SelteVik;

/// <summary>
/// Many power settings below HKLM\SYSTEM\CurrentControlSet\Control\Power\PowerSettings
/// are hidden from the power options (bit 0 of their "Attributes" value).
///
/// Here they are made visible by setting Attributes to 2, and the original
/// values are backed up so that they can be restored to the way they were.
/// </summary>
internal static class HiddenPowerSettings
{
    /// <summary>
    /// Each setting sits two levels down: Root\&lt;subgroup&gt;\&lt;setting&gt;, which is the depth
    /// All walks.
    /// </summary>
    private const string Root = @"SYSTEM\CurrentControlSet\Control\Power\PowerSettings";

    private static IEnumerable<(string Path, int Attributes)> All()
    {
        using var root = Registry.LocalMachine.OpenSubKey(Root);
        if (root is null) yield break;
        foreach (string sub in root.GetSubKeyNames())
        {
            using var subKey = root.OpenSubKey(sub);
            if (subKey is null) continue;
            foreach (string setting in subKey.GetSubKeyNames())
            {
                using var settingKey = subKey.OpenSubKey(setting);
                // Settings without an Attributes DWORD are skipped, so they are never counted,
                // unhidden or backed up.
                if (settingKey?.GetValue("Attributes") is int attributes)
                    yield return ($@"{Root}\{sub}\{setting}", attributes);
            }
        }
    }

    /// <summary>How many are hidden (Attributes bit 0 = hidden).</summary>
    public static int HiddenCount() => All().Count(s => (s.Attributes & 1) != 0);

    /// <summary>Make all hidden ones visible. Settings that are already visible are
    /// not touched; if a backup already exists, its values win.</summary>
    public static int Unhide(string backupFile)
    {
        // An existing backup is loaded first so a second Unhide keeps the values saved by the
        // first run.
        var backup = File.Exists(backupFile)
            ? JsonSerializer.Deserialize<Dictionary<string, int>>(File.ReadAllText(backupFile)) ?? []
            : [];
        int unhidden = 0;
        // ToList finishes the read-only walk before any key is reopened for writing.
        foreach (var (path, attributes) in All().Where(s => (s.Attributes & 1) != 0).ToList())
        {
            using var key = Registry.LocalMachine.OpenSubKey(path, writable: true);
            if (key is null) continue;
            // TryAdd keeps the older entry on a duplicate path, so the backup always holds the
            // value from before the first Unhide.
            backup.TryAdd(path, attributes);
            key.SetValue("Attributes", 2, RegistryValueKind.DWord);
            unhidden++;
        }
        // The backup is rewritten even when nothing was hidden, so the file exists after every
        // call.
        File.WriteAllText(backupFile, JsonSerializer.Serialize(backup));
        return unhidden;
    }

    /// <summary>Put back what <see cref="Unhide"/> had changed, then delete the backup.</summary>
    public static int Restore(string backupFile)
    {
        if (!File.Exists(backupFile)) return 0;
        var backup = JsonSerializer.Deserialize<Dictionary<string, int>>(File.ReadAllText(backupFile)) ?? new();
        int restored = 0;
        foreach (var (path, attributes) in backup)
        {
            using var key = Registry.LocalMachine.OpenSubKey(path, writable: true);
            // Keys deleted since the backup are skipped, yet the backup file is still deleted
            // below.
            if (key is null) continue;
            key.SetValue("Attributes", attributes, RegistryValueKind.DWord);
            restored++;
        }
        File.Delete(backupFile);
        return restored;
    }
}
