using System.Diagnostics;

namespace SelteVik;

/// <summary>Where a queued Store install stands.</summary>
internal enum StoreInstallState { Queued, Installing, Installed, Failed }

/// <summary>A catalogue app. Id is its Microsoft Store product id, which is also its id in
/// WinGet's msstore source.</summary>
internal sealed record StoreListing(string Id, string Name, string Publisher, string Glyph, bool Queueable);

/// <summary>A short catalogue of common free Store apps, installed through WinGet.</summary>
internal static class StoreLibrary
{
    public static readonly StoreListing[] Listings =
    [
        new("9NCBCSZSJRSB", "Spotify", "Spotify AB", "\uE8D6", true),
        new("XPDC2RH70K22MN", "Discord", "Discord Inc.", "\uE8BD", true),
        new("9NKSQGP7F2NH", "WhatsApp", "WhatsApp Inc.", "\uE8BD", true),
        new("9NZTWSQNTD0S", "Telegram Desktop", "Telegram FZ-LLC", "\uE8BD", true),
        new("9WZDNCRFJ3TJ", "Netflix", "Netflix, Inc.", "\uE8B2", true),
        new("XPDM1ZW6815MQM", "VLC media player", "VideoLAN", "\uE8B2", true),
        new("9MV0B5HZVK9Z", "Xbox", "Microsoft Corporation", "\uE7FC", true),
        new("XP99VR1BPSBQJ2", "Epic Games Store", "Epic Games Inc.", "\uE7FC", true),
        new("9NF8H0H7WMLT", "NVIDIA Control Panel", "NVIDIA Corp.", "\uE7F4", true),
        new("XP89DCGQ3K6VLD", "Microsoft PowerToys", "Microsoft Corporation", "\uE90F", true),
        new("9N0DX20HK701", "Windows Terminal", "Microsoft Corporation", "\uE756", true),
    ];

    // WinGet comes with App Installer as an execution alias in the user's WindowsApps folder.
    private static string WinGet => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "WindowsApps", "winget.exe");

    public static bool IsAvailable => File.Exists(WinGet);

    /// <summary>Installs from the msstore source, accepting the agreements the user accepted on
    /// the page; the exit code is null when WinGet could not start.</summary>
    public static async Task<(StoreInstallState State, int? ExitCode)> InstallAsync(StoreListing listing)
    {
        var info = new ProcessStartInfo(WinGet, $"install --id {listing.Id} --exact --source msstore --silent --accept-package-agreements --accept-source-agreements")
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
