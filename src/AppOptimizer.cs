using Microsoft.Win32;

namespace SelteVik;

/// <summary>One reversible setting of an installed app; On reads the live state.</summary>
internal sealed class AppTweak(string app, string title, string detail, Func<bool> read, Action<bool> set)
{
    public string App => app;
    public string Title => title;
    public string Detail => detail;
    public bool On => read();
    public void Set(bool on) => set(on);
}

/// <summary>
/// Permanent settings that keep installed browsers and game launchers out of the background:
/// browser policies, and launchers kept from starting with Windows.
/// </summary>
internal static class AppOptimizer
{
    private static readonly (string App, string Exe, string Policy, bool StartupBoost)[] Browsers =
    [
        ("Google Chrome", "chrome.exe", @"SOFTWARE\Policies\Google\Chrome", false),
        ("Microsoft Edge", "msedge.exe", @"SOFTWARE\Policies\Microsoft\Edge", true),
        ("Brave", "brave.exe", @"SOFTWARE\Policies\BraveSoftware\Brave", false),
    ];

    // A launcher is known by a piece of its startup command.
    private static readonly (string App, string Command)[] Launchers =
    [
        ("Steam", "steam.exe"), ("Discord", "discord"), ("Epic Games", "EpicGamesLauncher"),
        ("EA app", "EADesktop"), ("Battle.net", "Battle.net"), ("Ubisoft Connect", "upc.exe"),
        ("Riot Client", "RiotClient"), ("GOG Galaxy", "GalaxyClient"),
    ];

    public static List<AppTweak> List()
    {
        var tweaks = new List<AppTweak>();
        foreach (var (app, exe, policy, boost) in Browsers)
        {
            using var installed = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\" + exe);
            if (installed is null) continue;
            tweaks.Add(Policy(app, policy, "BackgroundModeEnabled", "Jangan berjalan di latar",
                "Pelayar ditutup sepenuhnya apabila tetingkap terakhirnya ditutup."));
            if (boost)
                tweaks.Add(Policy(app, policy, "StartupBoostEnabled", "Matikan Startup Boost",
                    "Pelayar tidak lagi dimuatkan awal semasa Windows bermula."));
        }
        foreach (var item in StartupManager.List())
        {
            var launcher = Launchers.FirstOrDefault(l => item.Command.IndexOf(l.Command, StringComparison.OrdinalIgnoreCase) >= 0);
            if (launcher.App is null) continue;
            tweaks.Add(new AppTweak(launcher.App, "Jangan buka bersama Windows", "Buka sendiri apabila mahu bermain.",
                () => !StartupManager.List().Any(i => i.Name == item.Name && i.Root == item.Root && i.Enabled),
                on => StartupManager.SetEnabled(item, !on)));
        }
        return tweaks;
    }

    // The policy value 0 turns the feature off; removing it gives the browser its default back.
    private static AppTweak Policy(string app, string path, string value, string title, string detail) => new(app, title, detail,
        () =>
        {
            using var key = Registry.LocalMachine.OpenSubKey(path);
            return key?.GetValue(value) is 0;
        },
        on =>
        {
            using var key = Registry.LocalMachine.CreateSubKey(path);
            if (on) key.SetValue(value, 0, RegistryValueKind.DWord);
            else key.DeleteValue(value, false);
        });
}
