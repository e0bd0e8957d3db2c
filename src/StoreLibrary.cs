using System.Diagnostics;

namespace SelteVik;

/// <summary>Where a queued Store install stands.</summary>
internal enum StoreInstallState { Queued, Installing, Installed, Failed }

/// <summary>A catalogue app. WinGetId is its Microsoft Store product id, which the msstore
/// source of WinGet installs by.</summary>
internal sealed record StoreListing(string Id, string Name, string Publisher, string Glyph, bool Queueable, string WinGetId);

/// <summary>A short catalogue of common free Store apps, installed through WinGet.</summary>
internal static class StoreLibrary
{
    public static readonly StoreListing[] Listings =
    [
        new("spotify", "Spotify", "Spotify AB", "\uE8D6", true, "9NCBCSZSJRSB"),
        new("discord", "Discord", "Discord Inc.", "\uE8BD", true, "XPDC2RH70K22MN"),
        new("whatsapp", "WhatsApp", "WhatsApp Inc.", "\uE8BD", true, "9NKSQGP7F2NH"),
        new("telegram", "Telegram Desktop", "Telegram FZ-LLC", "\uE8BD", true, "9NZTWSQNTD0S"),
        new("netflix", "Netflix", "Netflix, Inc.", "\uE8B2", true, "9WZDNCRFJ3TJ"),
        new("vlc", "VLC media player", "VideoLAN", "\uE8B2", true, "XPDM1ZW6815MQM"),
        new("xbox", "Xbox", "Microsoft Corporation", "\uE7FC", true, "9MV0B5HZVK9Z"),
        new("epic", "Epic Games Store", "Epic Games Inc.", "\uE7FC", true, "XP99VR1BPSBQJ2"),
        new("nvidia", "NVIDIA Control Panel", "NVIDIA Corp.", "\uE7F4", true, "9NF8H0H7WMLT"),
        new("powertoys", "Microsoft PowerToys", "Microsoft Corporation", "\uE90F", true, "XP89DCGQ3K6VLD"),
        new("terminal", "Windows Terminal", "Microsoft Corporation", "\uE756", true, "9N0DX20HK701"),
    ];

    // WinGet comes with App Installer as an execution alias in the user's WindowsApps folder.
    private static string WinGet => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "WindowsApps", "winget.exe");

    public static bool IsAvailable => File.Exists(WinGet);

    /// <summary>Installs from the msstore source, accepting the agreements the user accepted on
    /// the page; the exit code is null when WinGet could not start.</summary>
    public static async Task<(StoreInstallState State, int? ExitCode)> InstallAsync(StoreListing listing)
    {
        var info = new ProcessStartInfo(WinGet, $"install --id {listing.WinGetId} --exact --source msstore --silent --accept-package-agreements --accept-source-agreements")
        {
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        Process process;
        try { process = Process.Start(info)!; }
        catch (System.ComponentModel.Win32Exception) { return (StoreInstallState.Failed, null); }
        using (process)
        {
            await Task.Run(process.WaitForExit);
            return (process.ExitCode == 0 ? StoreInstallState.Installed : StoreInstallState.Failed, process.ExitCode);
        }
    }
}
