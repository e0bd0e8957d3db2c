/*
 * Builds the Startup, Clean and Tools pages. The Startup page reads its lists the first time it is
 * shown, and its refresh button reads them again. The long-running buttons disable themselves, do
 * their work on a worker thread between a matching `working++` and `working--`, and put either a
 * result or the exception message in a status label. The deep-clean card shares `cleanStatus` with
 * `CleanFiles`. Undoing all changes re-reads every tweak's state afterwards.
 */
namespace SelteVik;

sealed partial class Dashboard
{
    // Set once the BIOS page's hardware scan has succeeded.
    bool checksLoaded;

    Control BuildStartup()
    {
        var (page, content) = UI.Page();
        var card = UI.Card("Apl Permulaan",
            "Program yang dibuka setiap kali anda log masuk ke Windows. Matikan yang tidak diperlukan supaya Windows siap lebih cepat dan kurang RAM digunakan. Sama seperti tab Permulaan dalam Task Manager.", "\uF3B1");
        var refresh = UI.Button("Muat semula");
        refresh.Click += (_, _) => LoadStartup();
        card.Controls.Add(UI.Row(refresh, Shortcut("Task Manager", "taskmgr.exe")));
        card.Controls.Add(startupStatus);
        card.Controls.Add(startupList);
        content.Controls.Add(card);
        content.Controls.Add(BuildAppOptimizerCard());

        // Captured by the handler below, so the lists are read once, on first display, instead of
        // when the page is built.
        var loaded = false;
        page.VisibleChanged += (_, _) =>
        {
            // `VisibleChanged` also fires when the page is hidden, and that case is ignored.
            if (!page.Visible || loaded) return;
            loaded = true;
            LoadStartup();
            LoadAppOptimizer();
        };
        return page;
    }

    async void LoadStartup()
    {
        startupStatus.Text = L.T("Membaca apl permulaan…");
        List<StartupItem> items;
        // Read on a worker thread. On failure the message replaces the status and the existing
        // rows are left as they were.
        try { items = await Task.Run(StartupManager.List); }
        catch (Exception ex) { startupStatus.Text = ex.Message; return; }
        // Every row builder also receives the full list.
        Fill(startupList, items.Select(item => CreateStartupRow(item, items)));
        UpdateStartupStatus(items);
    }

    Control BuildClean()
    {
        var (page, content) = UI.Page();
        var card = UI.Card("Pembersihan Sistem",
            "Padam fail sementara Windows dan anda serta cache shader DirectX, NVIDIA dan AMD. Fail yang sedang digunakan dilangkau. Cache shader dibina semula oleh game apabila diperlukan.", "\uE74D");
        var status = UI.Label("", 10f, Theme.Muted, wrap: true);
        var run = UI.Button("Bersihkan sekarang", true);
        run.Click += async (_, _) =>
        {
            // Disabled and counted in `working` until the finally, which runs even when cleaning
            // throws.
            run.Enabled = false;
            working++;
            status.Text = L.T("Membersihkan…");
            try
            {
                var (files, bytes) = await Task.Run(() => Cleaner.Clean(Cleaner.SystemFolders()));
                status.Text = L.F("{0} fail dipadam, {1} dikosongkan.", files, Cleaner.Size(bytes));
            }
            catch (Exception ex) { status.Text = ex.Message; }
            finally { working--; run.Enabled = true; }
        };
        card.Controls.Add(UI.Row(run, Shortcut("Disk Cleanup", "cleanmgr.exe")));
        card.Controls.Add(status);
        content.Controls.Add(card);

        var deep = BuildDeepCleanCard();
        // `CleanFiles` reports into this shared label, so its results appear in the deep-clean
        // card.
        deep.Controls.Add(cleanStatus);
        content.Controls.Add(deep);
        content.Controls.Add(BuildDrivesCard());
        return page;
    }

    /// <summary>
    /// Deletes the files the list gives, skipping those in use, and reports what was freed in the
    /// deep-clean card.
    /// </summary>
    async Task CleanFiles(Button button, Func<List<FileInfo>> files, string what, bool premium)
    {
        // The premium check comes first; when it fails, nothing is disabled or changed.
        if (premium && !await VerifyPremiumAsync()) return;
        button.Enabled = false;
        working++;
        cleanStatus.Text = L.F("Membersihkan {0}…", what);
        try
        {
            // `files()` is called on the worker thread, so building the file list also stays off
            // the UI thread.
            var (count, bytes, skipped) = await Task.Run(() => Cleaner.Delete(files()));
            // The in-use note is added only when at least one file was skipped.
            cleanStatus.Text = L.F("{0}: {1} fail dipadam, {2} dikosongkan.", what, count, Cleaner.Size(bytes))
                + (skipped > 0 ? " " + L.F("{0} sedang digunakan dan dilangkau.", skipped) : "");
        }
        catch (Exception ex) { cleanStatus.Text = ex.Message; }
        finally { working--; button.Enabled = true; }
    }

    Control BuildTools()
    {
        var (page, content) = UI.Page();
        content.Controls.Add(BuildFixesCard());

        var backup = UI.Card("Backup & Pemulihan",
            "Cipta titik pemulihan Windows sebelum mencuba tweak, atau kembalikan setiap perubahan yang dibuat oleh SelteVik kepada nilai asalnya.", "\uE777");
        var point = UI.Button("Cipta titik pemulihan", true);
        point.Click += async (_, _) =>
        {
            point.Enabled = false;
            working++;
            backupStatus.Text = L.T("Mencipta titik pemulihan…");
            // PowerShell may take minutes, so the restore point is made off the UI thread.
            try
            {
                await Task.Run(CreateRestorePoint);
                backupStatus.Text = L.F("Titik pemulihan dicipta pada {0:HH:mm}.", DateTime.Now);
            }
            catch (Exception ex) { backupStatus.Text = ex.Message; }
            finally { working--; point.Enabled = true; }
        };
        var undo = UI.Button("Pulihkan semua perubahan SelteVik", false, Theme.Danger);
        undo.Click += async (_, _) =>
        {
            // Nothing changes unless the user confirms.
            if (!UI.Ask(this, "Kembalikan setiap tweak yang diaktifkan melalui SelteVik kepada nilai asalnya?", "Backup & Pemulihan", MessageBoxIcon.Warning)) return;
            undo.Enabled = false;
            working++;
            backupStatus.Text = L.T("Memulihkan…");
            try { backupStatus.Text = L.F("{0} tetapan dipulihkan ke nilai asal.", await Task.Run(engine.RestoreAll)); }
            catch (Exception ex) { backupStatus.Text = ex.Message; }
            finally { working--; undo.Enabled = true; }
            // Runs after the finally, so the toggles show the real state even when restoring
            // failed partway.
            await LoadTweakStates();
        };
        backup.Controls.Add(UI.Row(point, undo, Shortcut("System Restore", "rstrui.exe")));
        backup.Controls.Add(backupStatus);
        content.Controls.Add(backup);

        content.Controls.Add(BuildRestorePointsCard());
        content.Controls.Add(BuildHostsCard());
        return page;
    }
}
