namespace SelteVik;

/// <summary>Removes SelteVik's changes and data, asked for from the sign-in dialog or the
/// Settings page; the start runs <see cref="Run"/> once the window has closed.</summary>
internal static class UninstallApp
{
    public static bool Request(IWin32Window owner)
        => MessageBox.Show(owner,
            L.T("Nyahpasang SelteVik? Semua tweak yang digunakan, tetapan kuasa tersembunyi, domain yang disekat, permulaan bersama Windows dan pelan Boost akan dipulihkan, kemudian data SelteVik dipadam."),
            L.T("Nyahpasang SelteVik"), MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) == DialogResult.Yes;

    /// <summary>Undoes every SelteVik change, then deletes the app data folder.</summary>
    public static void Run(TweakEngine engine, PowerSession session, string folder)
    {
        // Each step runs even when one before it fails, so one broken restore can't keep the
        // others in force.
        Action[] steps =
        [
            () => engine.RestoreAll(),
            () => HiddenPowerSettings.Restore(Path.Combine(folder, "power-attributes.json")),
            () => HostsFile.Save([]),
            () => Dashboard.SetStartup(false),
            () => session.Restore(),
        ];
        foreach (var step in steps)
        {
            try { step(); }
            catch { /* the rest still runs */ }
        }
        if (Directory.Exists(folder)) Directory.Delete(folder, recursive: true);
    }
}
