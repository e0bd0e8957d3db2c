using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace SelteVik;

/// <summary>A game a launcher installed; Exe is null when its exe can't be told.</summary>
internal sealed record InstalledGame(string Name, string Launcher, string Folder, string? Exe, string Upscalers = "");

/// <summary>Reads the games the launchers have installed, straight off the PC.</summary>
internal static class GameLibrary
{
    private const string Uninstall = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";

    // Launchers whose own records name no games here are found by the publisher of their
    // uninstall entries; the launcher apps themselves are left out by name.
    private static readonly (string Publisher, string Launcher)[] Publishers =
    [
        ("Ubisoft", "Ubisoft Connect"), ("Riot Games", "Riot"), ("Electronic Arts", "EA"),
        ("Blizzard Entertainment", "Battle.net"), ("miHoYo", "HoYoverse"), ("COGNOSPHERE", "HoYoverse"),
        ("HoYoverse", "HoYoverse"),
    ];
    private static readonly string[] LauncherApps = ["Ubisoft Connect", "Riot Client", "EA app", "Battle.net", "HoYoPlay"];

    public static List<InstalledGame> Scan() =>
        [.. Steam().Concat(Epic()).Concat(Gog()).Concat(FromUninstallEntries())
            .Where(g => Directory.Exists(g.Folder))
            .Select(g => g with { Upscalers = Upscalers(g.Folder) })
            .GroupBy(g => g.Folder.TrimEnd('\\', '/'), StringComparer.OrdinalIgnoreCase).Select(g => g.First())
            .OrderBy(g => g.Name, StringComparer.CurrentCultureIgnoreCase)];

    // Steam lists its libraries in libraryfolders.vdf and each game in an appmanifest there.
    private static IEnumerable<InstalledGame> Steam()
    {
        using var key = Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam");
        if (key?.GetValue("SteamPath") is not string steam) yield break;
        var folders = File.Exists(Path.Combine(steam, @"steamapps\libraryfolders.vdf"))
            ? Vdf(File.ReadAllText(Path.Combine(steam, @"steamapps\libraryfolders.vdf")), "path").ToList() : [];
        // SteamPath is written with forward slashes and the vdf with backslashes; full paths make
        // the main library, which both name, one.
        foreach (var library in folders.Prepend(steam).Select(Path.GetFullPath).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            var apps = Path.Combine(library, "steamapps");
            if (!Directory.Exists(apps)) continue;
            foreach (var manifest in Directory.EnumerateFiles(apps, "appmanifest_*.acf"))
            {
                var text = File.ReadAllText(manifest);
                if (Vdf(text, "name").FirstOrDefault() is not { } name || Vdf(text, "installdir").FirstOrDefault() is not { } dir) continue;
                var folder = Path.Combine(apps, "common", dir);
                yield return new(name, "Steam", folder, LoneExe(folder));
            }
        }
    }

    // Epic keeps one JSON .item manifest per game, naming its launch exe.
    private static IEnumerable<InstalledGame> Epic()
    {
        var manifests = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Epic\EpicGamesLauncher\Data\Manifests");
        if (!Directory.Exists(manifests)) yield break;
        foreach (var file in Directory.EnumerateFiles(manifests, "*.item"))
        {
            using var item = JsonDocument.Parse(File.ReadAllText(file));
            var root = item.RootElement;
            var folder = root.GetProperty("InstallLocation").GetString()!;
            var launch = root.TryGetProperty("LaunchExecutable", out var exe) ? exe.GetString() : null;
            yield return new(root.GetProperty("DisplayName").GetString()!, "Epic Games", folder,
                string.IsNullOrEmpty(launch) ? LoneExe(folder) : Path.Combine(folder, launch));
        }
    }

    // GOG Galaxy records each game under its registry key with the exe.
    private static IEnumerable<InstalledGame> Gog()
    {
        using var games = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WOW6432Node\GOG.com\Games");
        if (games is null) yield break;
        foreach (var id in games.GetSubKeyNames())
        {
            using var game = games.OpenSubKey(id);
            if (game?.GetValue("gameName") is string name && game.GetValue("path") is string folder)
                yield return new(name, "GOG", folder, game.GetValue("exe") as string is { Length: > 0 } exe ? exe : LoneExe(folder));
        }
    }

    private static IEnumerable<InstalledGame> FromUninstallEntries()
    {
        foreach (var (root, path) in new[] { (Registry.LocalMachine, Uninstall), (Registry.LocalMachine, @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall"), (Registry.CurrentUser, Uninstall) })
        {
            using var entries = root.OpenSubKey(path);
            if (entries is null) continue;
            foreach (var id in entries.GetSubKeyNames())
            {
                using var entry = entries.OpenSubKey(id);
                if (entry?.GetValue("DisplayName") is not string name || entry.GetValue("InstallLocation") is not string { Length: > 0 } folder
                    || LauncherApps.Contains(name, StringComparer.OrdinalIgnoreCase)) continue;
                var publisher = entry.GetValue("Publisher") as string ?? "";
                var launcher = Publishers.FirstOrDefault(p => publisher.IndexOf(p.Publisher, StringComparison.OrdinalIgnoreCase) >= 0).Launcher;
                if (launcher is null) continue;
                // DisplayIcon usually names the game's exe, with an icon index after a comma.
                var icon = (entry.GetValue("DisplayIcon") as string ?? "").Split(',')[0].Trim('"');
                yield return new(name, launcher, folder,
                    icon.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) && File.Exists(icon) ? icon : LoneExe(folder));
            }
        }
    }

    /// <summary>The exe when the game folder holds exactly one; otherwise it can't be told.</summary>
    private static string? LoneExe(string folder) =>
        Directory.Exists(folder) && Directory.GetFiles(folder, "*.exe") is [var exe] ? exe : null;

    /// <summary>Names the DLSS, FSR and XeSS libraries found anywhere in the game folder.</summary>
    private static string Upscalers(string folder)
    {
        var dlls = Directory.EnumerateFiles(folder, "*.dll", SearchOption.AllDirectories)
            .Select(f => Path.GetFileName(f).ToLowerInvariant()).ToList();
        var found = new List<string>();
        if (dlls.Any(d => d.StartsWith("nvngx_dlss"))) found.Add("DLSS");
        if (dlls.Any(d => d.Contains("fsr") || d.StartsWith("amd_fidelityfx"))) found.Add("FSR");
        if (dlls.Any(d => d.StartsWith("libxess"))) found.Add("XeSS");
        return string.Join(", ", found);
    }

    // Values of a key in Valve's KeyValues text, with its escaped backslashes undone.
    private static IEnumerable<string> Vdf(string text, string key) =>
        Regex.Matches(text, "\"" + key + "\"\\s+\"((?:[^\"\\\\]|\\\\.)*)\"", RegexOptions.IgnoreCase)
            .Cast<Match>().Select(m => Regex.Unescape(m.Groups[1].Value));
}
