/*
 * Checks GameLibrary.Scan against a Steam layout built under the temp folder: two library folders
 * listed in libraryfolders.vdf, appmanifest files, and game folders holding exe and DLL files,
 * with the Steam registry value pointed at that layout. A second test writes three Uninstall
 * entries under the current user and expects only the known publisher's game to be found. Both
 * tests put back or remove what they changed in the registry and delete their folders in finally.
 */
using Microsoft.Win32;

namespace SelteVik.Tests;

public class GameLibraryTests
{
    [Fact]
    public void ScanReadsSteamLibrariesWithTheirExeAndUpscalers()
    {
        var root = Path.Combine(Path.GetTempPath(), "seltevik-steam-" + Guid.NewGuid().ToString("N"));
        var steam = Path.Combine(root, "Steam");
        var second = Path.Combine(root, "Library Two");
        // Writes a minimal appmanifest_{id}.acf in KeyValues form, holding only appid, name and
        // installdir.
        void Manifest(string library, int id, string name, string dir) =>
            File.WriteAllText(Path.Combine(library, "steamapps", $"appmanifest_{id}.acf"),
                $"\"AppState\"\n{{\n\t\"appid\"\t\t\"{id}\"\n\t\"name\"\t\t\"{name}\"\n\t\"installdir\"\t\t\"{dir}\"\n}}\n");
        // Creates each listed file empty, creating its parent folder first, and returns the game
        // folder.
        string Game(string library, string dir, params string[] files)
        {
            var folder = Path.Combine(library, "steamapps", "common", dir);
            foreach (var file in files)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(folder, file))!);
                File.WriteAllText(Path.Combine(folder, file), "");
            }
            return folder;
        }
        // The two DLLs give the upscaler text "DLSS, FSR" expected below, in that order.
        var one = Game(steam, "One", "one.exe", @"bin\nvngx_dlss.dll", "amd_fidelityfx_dx12.dll");
        // Two exes side by side, so no Exe is picked for this game.
        var two = Game(second, "Two", "two.exe", "launcher.exe", "libxess.dll");
        Manifest(steam, 10, "Game One", "One");
        Manifest(second, 20, "Game Two", "Two");
        // A manifest whose folder is gone is no installed game.
        Manifest(second, 30, "Game Gone", "Gone");
        // Lists both libraries; backslashes in the paths are doubled because VDF strings escape
        // them.
        File.WriteAllText(Path.Combine(steam, "steamapps", "libraryfolders.vdf"),
            $"\"libraryfolders\"\n{{\n\t\"0\"\n\t{{\n\t\t\"path\"\t\t\"{steam.Replace("\\", "\\\\")}\"\n\t}}\n\t\"1\"\n\t{{\n\t\t\"path\"\t\t\"{second.Replace("\\", "\\\\")}\"\n\t}}\n}}\n");

        using var key = Registry.CurrentUser.CreateSubKey(@"Software\Valve\Steam");
        // The old SteamPath is kept and put back in finally, or deleted when there was none
        // before.
        var old = key.GetValue("SteamPath");
        key.SetValue("SteamPath", steam);
        try
        {
            // Scan also reads Uninstall entries, so only the Steam results are compared.
            var games = GameLibrary.Scan().Where(g => g.Launcher == "Steam").ToList();
            // Game Gone's manifest points at a folder that does not exist, so only two games are
            // found.
            Assert.Equal(2, games.Count);
            // InstalledGame compares by value, so every field is checked, the order of the
            // upscaler names included.
            Assert.Equal(new InstalledGame("Game One", "Steam", one, Path.Combine(one, "one.exe"), "DLSS, FSR"), games[0]);
            // Two exes beside each other: which one is the game can't be told.
            Assert.Equal(new InstalledGame("Game Two", "Steam", two, null, "XeSS"), games[1]);
        }
        finally
        {
            if (old is null) key.DeleteValue("SteamPath"); else key.SetValue("SteamPath", old);
            Directory.Delete(root, true);
        }
    }

    [Fact]
    public void UninstallEntriesNameGamesOfKnownPublishersButNotTheLaunchers()
    {
        var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "seltevik-riot-" + Guid.NewGuid().ToString("N"))).FullName;
        // The exe is named in DisplayIcon, quoted and followed by ",0", and it is picked even
        // though other.exe sits beside it.
        var exe = Path.Combine(folder, "GAME.exe");
        File.WriteAllText(exe, "");
        File.WriteAllText(Path.Combine(folder, "other.exe"), "");
        // The id suffix keeps the key and display names unique, so entries left on the machine
        // cannot match.
        var id = Guid.NewGuid().ToString("N");
        const string uninstall = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\";
        void Entry(string key, string name, string publisher)
        {
            // Each entry has a folder of its own, so only the rules can leave one out.
            var location = key == "game" ? folder : Directory.CreateDirectory(Path.Combine(folder, key)).FullName;
            using var entry = Registry.CurrentUser.CreateSubKey(uninstall + key + id);
            entry.SetValue("DisplayName", name);
            entry.SetValue("Publisher", publisher);
            entry.SetValue("InstallLocation", location);
            entry.SetValue("DisplayIcon", "\"" + exe + "\",0");
        }
        Entry("game", "Riot Test " + id, "Riot Games, Inc");
        Entry("launcher", "Battle.net", "Blizzard Entertainment");
        Entry("tool", "Tool " + id, "Someone Else");
        try
        {
            // The launcher entry and the entry from an unknown publisher each have their own
            // folder, so the rules alone must leave them out.
            var game = Assert.Single(GameLibrary.Scan(), g => g.Folder.StartsWith(folder));
            Assert.Equal(("Riot Test " + id, "Riot", exe), (game.Name, game.Launcher, game.Exe));
        }
        finally
        {
            // Passing false lets a key that was never created be skipped without an exception.
            foreach (var key in new[] { "game", "launcher", "tool" }) Registry.CurrentUser.DeleteSubKeyTree(uninstall + key + id, false);
            Directory.Delete(folder, true);
        }
    }
}
