/*
 * Runs the Store page and the shared helpers for restore points, PowerShell actions and the action
 * log. The Store page shows one of three sections at a time. It filters and lays out the catalogue
 * cards. It keeps an install queue in `entries`, which `StartStoreQueue` works through with the
 * installer delegate that `AddStoreQueue` stored, and it lists the packages the last scan found.
 * `RenderStoreQueue` is called after every change to the queue, so the start button, the
 * catalogue's queue buttons and the queue tab's count stay in step with `entries` and `running`.
 */
namespace SelteVik;

sealed partial class Dashboard
{
    // Apl Store page: section tabs, the catalogue and its filter, the install queue and the
    // list of installed packages.
    Button browseTab = null!, queueTab = null!, installedTab = null!, start = null!, scan = null!;
    Label notice = null!, noResults = null!, feedback = null!;
    TableLayoutPanel catalog = null!, queueRows = null!, list = null!;
    /// <summary>
    /// Indexed in the same order as the three tabs in `ShowStoreSection`, so one index selects both
    /// a section and its tab: 0 browse, 1 queue, 2 installed.
    /// </summary>
    Control[] sections = [];
    TextBox query = null!, filter = null!;
    FlowLayoutPanel grid = null!;
    /// <summary>
    /// One row per catalogue listing. `FilterCatalog` toggles the card's visibility, and
    /// `RenderStoreQueue` enables or disables the queue button when there is one.
    /// </summary>
    List<(StoreListing App, CardPanel Card, Button? Queue)> catalogRows = [];
    /// <summary>
    /// Kept in the order the listings were added. Installed and failed entries stay here so their
    /// result remains listed. An entry is removed only by its remove button, which exists only
    /// while it is queued.
    /// </summary>
    List<StoreQueueItem> entries = [];
    /// <summary>
    /// True while the `StartStoreQueue` loop runs; it stops a second loop from starting.
    /// </summary>
    bool running;
    /// <summary>
    /// Null until the first successful scan; until then `RenderInstalledStoreApps` does nothing.
    /// </summary>
    StorePackage[]? packages;
    /// <summary>
    /// Set by the latest `AddStoreQueue` call; while it is null, `StartStoreQueue` returns at once.
    /// </summary>
    Func<StoreListing, Task<(StoreInstallState State, int? ExitCode)>>? storeInstall;

    /// <summary>Starts a task from an event handler and shows its failure instead of losing it.</summary>
    static class UiTasks
    {
        /// <summary>
        /// The caller gets no task back, so this await is the only place a failure is seen, and it
        /// is shown as a warning box instead.
        /// </summary>
        internal static async void Start(Task task)
        {
            try { await task; }
            catch (Exception ex) { MessageBox.Show(ex.Message, StartupTask, MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        }
    }

    void ShowStoreSection(int index)
    {
        // Exactly one section is visible for an index in range; an index outside the range hides
        // them all.
        for (var i = 0; i < sections.Length; i++) sections[i].Visible = i == index;
        Button[] tabs = [browseTab, queueTab, installedTab];
        for (var i = 0; i < tabs.Length; i++) tabs[i].Font = Theme.Text(10, i == index ? FontStyle.Bold : FontStyle.Regular);
        // The queue notice counts every entry, including installed and failed ones, while the tab
        // title counts only queued ones.
        notice.Text = index switch
        {
            0 => L.T("Apl dipasang daripada Microsoft Store melalui WinGet. Tambah apl ke barisan, kemudian semak terma dan pasang."),
            1 => L.F("{0} apl dalam barisan.", entries.Count),
            _ => L.T("Apl yang dibuang boleh dipasang semula daripada Microsoft Store."),
        };
    }

    void FilterCatalog()
    {
        // Trimmed, so a query of only spaces shows every card.
        var text = query.Text.Trim();
        // Suspending layout makes the many visibility changes cost one layout pass instead of one
        // per card.
        grid.SuspendLayout();
        // Case-insensitive substring match on name or publisher; for example "micro" matches a
        // publisher "Microsoft Corporation".
        foreach (var (app, card, _) in catalogRows)
            card.Visible = text.Length == 0 || app.Name.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0 || app.Publisher.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0;
        grid.ResumeLayout();
        // Also shown when the catalogue is empty, since no card is visible then.
        noResults.Visible = !catalogRows.Any(r => r.Card.Visible);
        // The set of visible cards decides the grid's height, so it is refitted after each filter.
        FitGrid();
    }

    /// <summary>
    /// Two cards a row when the page is wide enough, one otherwise; the grid is kept as tall as
    /// its rows, which the flow doesn't work out for itself once it wraps.
    /// </summary>
    void FitGrid()
    {
        // Nothing is measured while the catalogue is hidden; the next call made while it is
        // visible sizes the cards.
        if (!catalog.Visible) return;
        var available = grid.ClientSize.Width - 4;
        // For example, 1004 px of client width gives available 1000, so two cards of 490 each. 704
        // gives 700, one card of 690. Anything under 250 still gives 240.
        var width = Math.Max(240, (available >= 760 ? available / 2 : available) - 10);
        grid.SuspendLayout();
        foreach (var (_, card, _) in catalogRows)
        {
            card.Dock = DockStyle.None;
            // Equal minimum and maximum widths fix the width, and a height of 0 leaves the height
            // free to follow the content.
            card.MinimumSize = card.MaximumSize = new Size(width, 0);
        }
        grid.ResumeLayout();
        var cards = grid.Controls.Cast<Control>().Where(c => c.Visible).ToList();
        // The height is the lowest visible card's bottom plus its margin: a card ending at 900
        // with a bottom margin of 6 gives 906. With no visible cards it is 0.
        grid.MinimumSize = new Size(0, cards.Count == 0 ? 0 : cards.Max(c => c.Bottom + c.Margin.Bottom));
    }

    /// <summary>
    /// The query is trimmed and URL-escaped, so spaces or '&amp;' in it stay inside the query
    /// value.
    /// </summary>
    void OpenSearch(string text) => Launch("ms-windows-store://search/?query=" + Uri.EscapeDataString(text.Trim()), null);

    /// <summary>
    /// Runs on a thread-pool thread. With shell execute, `Process.Start` can return null, hence the
    /// null-conditional before disposing the returned process.
    /// </summary>
    static Task OpenStorePage(StoreListing app) =>
        Task.Run(() => System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("ms-windows-store://pdp/?productid=" + app.Id) { UseShellExecute = true })?.Dispose());

    /// <summary>
    /// The delegate given here replaces any earlier one, and the page switches to the queue
    /// section.
    /// </summary>
    void AddStoreQueue(StoreListing app, Func<StoreListing, Task<(StoreInstallState State, int? ExitCode)>> install)
    {
        storeInstall = install;
        // A listing waits in the queue once; a finished or failed one can be queued again.
        if (!entries.Any(e => e.App == app && e.State == StoreInstallState.Queued)) entries.Add(new StoreQueueItem(app));
        RenderStoreQueue();
        ShowStoreSection(1);
    }

    /// <summary>Installs the queued listings one at a time, in the order they were added.</summary>
    async void StartStoreQueue()
    {
        // Guards against a second concurrent run and against starting before any listing was ever
        // queued.
        if (running || storeInstall is null) return;
        running = true;
        // Incremented here and decremented in the finally, so it is balanced even when the loop
        // throws.
        working++;
        RenderStoreQueue();
        try
        {
            // The first queued entry is looked up again on each pass. Entries added during an
            // install are picked up in order, and entries dropped while waiting are skipped.
            while (entries.FirstOrDefault(Helpers.IsQueued) is { } item)
            {
                // Leaving the Queued state before the await is what stops the loop from picking
                // the same entry again.
                item.State = StoreInstallState.Installing;
                RenderStoreQueue();
                // The delegate returns the final state and exit code. When it throws, the entry is
                // marked failed and its code stays null, so its row shows "—".
                try { (item.State, item.Code) = await storeInstall(item.App); }
                catch (Exception ex) { item.State = StoreInstallState.Failed; notice.Text = item.App.Name + ": " + ex.Message; }
                RenderStoreQueue();
            }
        }
        finally { running = false; working--; }
        // Rendered after `running` is cleared so the start button can be enabled again.
        RenderStoreQueue();
        // Not awaited; its own try/catch reports a failed scan in the feedback label.
        RefreshInstalledStoreApps();
    }

    void RenderStoreQueue()
    {
        // Enabled only when no run is in progress and at least one entry is waiting.
        start.Enabled = !running && entries.Any(Helpers.IsQueued);
        foreach (var (app, _, queue) in catalogRows)
            if (queue != null) queue.Enabled = !entries.Any(e => e.App == app && e.State is StoreInstallState.Queued or StoreInstallState.Installing);
        Fill(queueRows, entries.Select(item =>
        {
            // Failed and any other state fall to the last arm, which shows the exit code or "—"
            // when there is none.
            var state = item.State switch
            {
                StoreInstallState.Queued => L.T("Dalam barisan"),
                StoreInstallState.Installing => L.T("Memasang…"),
                StoreInstallState.Installed => L.T("✓ Dipasang"),
                _ => L.F("Gagal (kod {0})", item.Code?.ToString() ?? "—"),
            };
            // Only waiting entries get a remove button; installing and finished ones stay in the
            // list.
            if (item.State != StoreInstallState.Queued) return ListRow(item.App.Name, item.App.Publisher + " · " + state);
            var drop = UI.Button("Buang");
            // Removes this exact item, then re-renders so the tab count and start button update.
            drop.Click += (_, _) => { entries.Remove(item); RenderStoreQueue(); };
            return ListRow(item.App.Name, item.App.Publisher + " · " + state, drop);
        }));
        // Added after `Fill`, so the placeholder is the only row when the queue is empty.
        if (entries.Count == 0) queueRows.Controls.Add(UI.Label("Barisan kosong. Tambah apl daripada katalog.", 10, Theme.Muted, wrap: true));
        var queued = entries.Count(Helpers.IsQueued);
        // Counts only waiting entries: three entries with one installed and one failed show "(1)".
        queueTab.Text = queued > 0 ? L.F("Barisan pemasangan ({0})", queued) : L.T("Barisan pemasangan");
    }

    async Task RefreshInstalledStoreApps()
    {
        // Disabled for the duration of the scan; the finally re-enables it even when the scan
        // fails.
        scan.Enabled = false;
        feedback.Text = L.T("Mengimbas pakej…");
        try
        {
            // Read off the UI thread. The result is kept, so changing the filter re-renders
            // without scanning again.
            packages = await Task.Run(ReadStorePackages);
            RenderInstalledStoreApps();
        }
        catch (Exception ex) { feedback.Text = ex.Message; }
        finally { scan.Enabled = true; }
    }

    void RenderInstalledStoreApps()
    {
        if (packages is null) return;
        var text = filter.Text.Trim();
        // Filters by name only, case-insensitively.
        var shown = packages.Where(p => text.Length == 0 || p.Name.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
        // Built from all packages, not just the shown ones. Grouping by name first keeps
        // `ToDictionary` from throwing on duplicate names; the first package's family name wins.
        var state = new AppListState { owner = this, installed = packages.GroupBy(p => p.Name).ToDictionary(g => g.Key, g => g.First().PackageFamilyName) };
        // For example, "12 of 80 packages" after the filter leaves 12 of 80.
        feedback.Text = L.F("{0} daripada {1} pakej.", shown.Count, packages.Length);
        // Each package's name is passed as both its package name and its label.
        Fill(list, shown.Select(p => state.AppRow((p.Name, p.Name))));
    }

    /// <summary>Removes one bloatware package through BloatRemoval, which redraws the list without it.</summary>
    Task RemoveBloat(Button remove, (string PackageName, string Label) app, Dictionary<string, string> installed) =>
        new BloatRemoval { owner = this, remove = remove, app = app, installed = installed }.Run();

    sealed partial class BloatRemoval
    {
        public Dashboard owner = null!;
        public Dictionary<string, string> installed = null!;
        public (string PackageName, string Label) app;
        public Button remove = null!;
    }

    /// <summary>
    /// Creates a Windows restore point of type MODIFY_SETTINGS through PowerShell, with a
    /// five-minute limit where `Transaction` uses two minutes.
    /// </summary>
    static void CreateRestorePoint() =>
        Shell.Run(Shell.PowerShell("Checkpoint-Computer -Description 'SelteVik' -RestorePointType MODIFY_SETTINGS"), false, 300000);

    /// <summary>Makes a Windows restore point before a change; when that fails the user decides.</summary>
    bool Checkpoint(bool required)
    {
        try
        {
            // Runs on the calling thread, unlike the Tools page button, which moves it to a worker
            // thread.
            CreateRestorePoint();
            backupStatus.Text = L.F("Titik pemulihan dicipta pada {0:HH:mm}.", DateTime.Now);
            return true;
        }
        catch (Exception ex)
        {
            backupStatus.Text = ex.Message;
            // When a restore point is required, a failure returns false without asking. Otherwise
            // the user's answer decides.
            return !required && UI.Ask(this, L.F("Titik pemulihan tidak dapat dicipta: {0}\n\nTeruskan tanpa titik pemulihan?", ex.Message), "Titik Pemulihan", MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// Runs a PowerShell function with its arguments, recording the rule and the command it used
    /// in the action log first. Killed says the two-minute limit ended it.
    /// </summary>
    async Task<(bool Ok, string Output, int Code, bool Killed)> Transaction(string title, string script, string[] arguments, string command, string rule)
    {
        busy = true;
        SetBusy(true);
        feedback.Text = L.T(title) + "…";
        // The script is a function body headed by its name; it is defined, then called.
        var name = script.Split(' ', '{')[0];
        // Each argument becomes a single-quoted PowerShell literal with inner quotes doubled, so
        // it's becomes 'it''s' and can't end the string early.
        var call = "function " + script + "\n" + name + " " + string.Join(" ", arguments.Select(a => "'" + a.Replace("'", "''") + "'"));
        // Logged before the run, so the log records the attempt even if PowerShell fails or times
        // out.
        AppendActionLog(rule + "\t" + command);
        // Code 0 means success, -1 a timeout and 1 any other exception. On failure, Output carries
        // the exception message.
        try { return (true, await Task.Run(() => Shell.Run(Shell.PowerShell(call), false, 120000)), 0, false); }
        catch (TimeoutException ex) { return (false, ex.Message, -1, true); }
        catch (Exception ex) { return (false, ex.Message, 1, false); }
    }

    static string Rule(string target) => "SelteVik:" + target;

    /// <summary>
    /// One tab-separated line per action; line breaks in the output are flattened so an entry never
    /// spans lines.
    /// </summary>
    void Log(string title, string output, int code, bool killed) =>
        AppendActionLog(title + "\t" + (killed ? "dihentikan" : "kod " + code) + "\t" + output.Trim().Replace(Environment.NewLine, " "));

    void AppendActionLog(string line)
    {
        try
        {
            // The folder is created on every call. Any write failure is swallowed, so logging
            // never interrupts the action it records.
            Directory.CreateDirectory(folder);
            File.AppendAllText(Path.Combine(folder, "actions-log.txt"), $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}\t{line}{Environment.NewLine}");
        }
        catch { }
    }

    void Fail(string title, string message, string output)
    {
        feedback.Text = L.T(title);
        // The trimmed output follows the message after a blank line.
        MessageBox.Show(this, L.T(message) + "\n\n" + output.Trim(), L.T(title), MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }

    void SetBusy(bool on) => UseWaitCursor = on;
}
