/*
 * Scans the PC for installed games on a thread-pool thread and lists each one with a button to
 * create a profile for it. It also periodically re-applies the CPU affinity stored in game
 * profiles. Each profile added from the list triggers a fresh ShowLibrary, which reloads the saved
 * profiles so the row changes to its already-profiled state.
 */
namespace SelteVik;

partial class Dashboard
{
    // Reads what is already installed straight off the PC: Steam,
    // Epic, GOG, Ubisoft Connect, Riot, EA, Battle.net, HoYoverse and so on.
    private CardPanel BuildLibraryCard()
    {
        var card = UI.Card("Game Dipasang", "Kesan game daripada Steam, Epic Games, GOG, Ubisoft Connect, Riot, EA, Battle.net, HoYoverse dan lain-lain, kemudian tambah profil dengan satu klik.", "\uE7FC");
        var scan = UI.Button("Imbas game dipasang", true);
        scan.Click += async (_, _) =>
        {
            scan.Enabled = false;
            libraryStatus.Text = L.T("Mengimbas…");
            try
            {
                // The result is kept in a field so ShowLibrary can redraw it after a profile is
                // added, without scanning again.
                libraryGames = await Task.Run(GameLibrary.Scan);
                ShowLibrary();
            }
            catch (Exception ex) { libraryStatus.Text = ex.Message; }
            finally { scan.Enabled = true; }
        };
        card.Controls.Add(UI.Row(scan));
        card.Controls.Add(libraryStatus);
        card.Controls.Add(libraryList);
        return card;
    }

    private void ShowLibrary()
    {
        // Case-insensitive, so an exe path that differs only in letter case still counts as
        // profiled.
        var existing = profiles.Load().Select(p => p.Exe).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Games with no exe are never counted as profiled.
        libraryStatus.Text = libraryGames.Count == 0 ? L.T("Tiada game ditemui. Gunakan butang Pilih fail .exe di atas.")
            : L.F("{0} game ditemui · {1} sudah berprofil.", libraryGames.Count, libraryGames.Count(g => g.Exe != null && existing.Contains(g.Exe)));
        Fill(libraryList, libraryGames.Select(Row));
        // Ends the method before the local Row function.
        return;

        CardPanel Row(InstalledGame game)
        {
            Button add;
            // Three cases: already profiled (disabled button), no exe found (file picker opened in
            // the game's folder), or a direct add.
            if (game.Exe != null && existing.Contains(game.Exe)) { add = UI.Button("✓ Berprofil"); add.Enabled = false; }
            else if (game.Exe == null)
            {
                add = UI.Button("Pilih exe");
                add.Click += async (_, _) =>
                {
                    using var dialog = new OpenFileDialog { Filter = L.T("Program (*.exe)|*.exe"), Title = L.F("Pilih fail .exe {0}", game.Name), InitialDirectory = game.Folder };
                    // Cancelling the dialog adds nothing and leaves the list as it is.
                    if (dialog.ShowDialog(this) != DialogResult.OK) return;
                    await AddProfile(dialog.FileName);
                    ShowLibrary();
                };
            }
            else
            {
                add = UI.Button("＋ Tambah profil", true);
                add.Click += async (_, _) => { await AddProfile(game.Exe); ShowLibrary(); };
            }
            // The upscaler text is only appended when there is any; the path falls back to the
            // folder when no exe is known.
            var suffix = game.Upscalers.Length > 0 ? " · " + game.Upscalers : "";
            return ListRow(game.Name, game.Launcher + suffix + " · " + Clip(game.Exe ?? game.Folder, 110), add);
        }
    }

    // Re-applies the CPU affinity of the game profiles on every third tick.
    private async void AffinityTick()
    {
        // Without premium the tick counter is not advanced. With premium the work runs on ticks 3,
        // 6, 9 and so on, and affinityBusy skips a tick while an earlier apply is still running.
        if (!account.Premium || ++affinityTick % 3 != 0 || affinityBusy) return;
        affinityBusy = true;
        try
        {
            var list = profiles.Load();
            // Skips the background apply when every profile has an affinity of zero.
            if (list.Any(p => p.Affinity != 0))
                await Task.Run(() => CpuAffinity.Apply(list));
        }
        catch { }
        finally { affinityBusy = false; }
    }
}
