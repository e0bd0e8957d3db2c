using Microsoft.Win32;

namespace SelteVik;

/// <summary>
/// A program that starts with Windows. Root and Approved name where Windows keeps its
/// StartupApproved switch: the hive and the subkey (Run, Run32 or StartupFolder).
/// </summary>
internal sealed record StartupItem(string Name, string Command, string Source, bool Enabled, RegistryKey Root, string Approved);

/// <summary>
/// The programs in the Run keys and Startup folders, switched on and off through the
/// StartupApproved values, as Task Manager does, so nothing is deleted.
/// </summary>
internal static class StartupManager
{
    private const string Run = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string Run32 = @"Software\WOW6432Node\Microsoft\Windows\CurrentVersion\Run";
    private const string ApprovedRoot = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\";

    public static List<StartupItem> List()
    {
        var items = new List<StartupItem>();
        foreach (var (root, path, approved, source) in new[]
        {
            (Registry.CurrentUser, Run, "Run", "Registry pengguna"),
            (Registry.LocalMachine, Run, "Run", "Registry semua pengguna"),
            (Registry.LocalMachine, Run32, "Run32", "Registry semua pengguna (32-bit)"),
        })
        {
            using var key = root.OpenSubKey(path);
            if (key is null) continue;
            foreach (var name in key.GetValueNames().Where(n => n.Length > 0))
                items.Add(new StartupItem(name, key.GetValue(name)?.ToString() ?? "", source, IsApproved(root, approved, name), root, approved));
        }
        foreach (var (root, folder, source) in new[]
        {
            (Registry.CurrentUser, Environment.GetFolderPath(Environment.SpecialFolder.Startup), "Folder Permulaan pengguna"),
            (Registry.LocalMachine, Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup), "Folder Permulaan semua pengguna"),
        })
        {
            if (folder.Length == 0 || !Directory.Exists(folder)) continue;
            foreach (var file in Directory.EnumerateFiles(folder).Where(f => !Path.GetFileName(f).Equals("desktop.ini", StringComparison.OrdinalIgnoreCase)))
                items.Add(new StartupItem(Path.GetFileName(file), file, source, IsApproved(root, "StartupFolder", Path.GetFileName(file)), root, "StartupFolder"));
        }
        return items;
    }

    public static void SetEnabled(StartupItem item, bool on)
    {
        // Task Manager's format: 02 enabled, 03 disabled, then the FILETIME of the change.
        var data = new byte[12];
        data[0] = (byte)(on ? 2 : 3);
        if (!on) BitConverter.GetBytes(DateTime.UtcNow.ToFileTimeUtc()).CopyTo(data, 4);
        using var key = item.Root.CreateSubKey(ApprovedRoot + item.Approved);
        key.SetValue(item.Name, data, RegistryValueKind.Binary);
    }

    // No value means enabled; an odd first byte (03) means switched off.
    private static bool IsApproved(RegistryKey root, string approved, string name)
    {
        using var key = root.OpenSubKey(ApprovedRoot + approved);
        return key?.GetValue(name) is not byte[] { Length: > 0 } data || (data[0] & 1) == 0;
    }
}
