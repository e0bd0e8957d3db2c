/*
 * Builds the Power page and runs its power-plan work. UpdatePower reads the power state on a
 * worker through ReadPowerState, shows the active plan and whether a Boost session is pending,
 * then reads the plan list and editor again. PRO changes go through PowerAction or SaveEditor,
 * which check premium, raise `working` so that ApplySetting refuses a restart meanwhile, and run
 * powercfg off the UI thread. Editor values are converted between the shown unit and the stored
 * index by each field's Scale.
 */
namespace SelteVik;

sealed partial class Dashboard
{
    Control BuildPower()
    {
        var (page, content) = UI.Page();

        var sessionCard = UI.Card("Sesi Boost",
            "Boost menukar ke pelan High Performance dan mengingati pelan asal anda. Pulihkan Sesi mengembalikannya, juga selepas PC atau SelteVik ditutup secara mengejut.", "\uE945");
        sessionCard.Controls.Add(activePlan);
        boost.Click += StartBoostClick;
        restore.Click += RestoreSessionClick;
        sessionCard.Controls.Add(UI.Row(boost, restore));
        sessionCard.Controls.Add(status);
        content.Controls.Add(sessionCard);

        var plans = UI.Card("Pelan Kuasa", "Semua pelan kuasa pada PC ini. Jadikan mana-mana pelan aktif dengan satu klik.", "\uE71D");
        plans.Controls.Add(planList);
        plans.Controls.Add(powerStatus);
        content.Controls.Add(plans);

        // The TransferPage holds the import and export buttons and the status label. The four
        // install and default-plan buttons stay local here and only point at its handlers.
        var transfer = new TransferPage { owner = this, importFile = UI.Button("Import fail .pow"), exportFile = UI.Button("Eksport pelan aktif"), transferStatus = UI.Label("", 10f, Theme.Muted, wrap: true) };
        var transferCard = UI.Card("Pasang, Import & Eksport",
            "Pasang pelan SelteVik yang ditala untuk desktop atau laptop, pulihkan atau padam pelan lalai Windows, dan pindahkan pelan antara PC dengan fail .pow.", "\uEDA2");
        var desktop = UI.Button("Pasang SelteVik Desktop", true);
        var laptop = UI.Button("Pasang SelteVik Laptop");
        var importDefaults = UI.Button("Import pelan lalai");
        var removeDefaults = UI.Button("Padam pelan lalai", false, Theme.Danger);
        desktop.Click += transfer.desktopButton_Click;
        laptop.Click += transfer.laptopButton_Click;
        importDefaults.Click += transfer.importDefaultsButton_Click;
        removeDefaults.Click += transfer.removeDefaultsButton_Click;
        transfer.importFile.Click += transfer.importButton_Click;
        transfer.exportFile.Click += transfer.exportButton_Click;
        transferCard.Controls.Add(UI.Row(desktop, laptop));
        transferCard.Controls.Add(UI.Row(importDefaults, removeDefaults));
        transferCard.Controls.Add(UI.Row(transfer.importFile, transfer.exportFile));
        transferCard.Controls.Add(transfer.transferStatus);
        content.Controls.Add(transferCard);

        var editorCard = UI.Card("Editor Pelan Aktif", "Ubah tetapan utama pelan kuasa aktif. Nilai dikenakan pada kuasa AC dan bateri.", "\uE713");
        var fields = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Top, WrapContents = true, BackColor = Color.Transparent };
        // A field with a non-empty Unit shows it in parentheses after the translated label. Every
        // input is laid out at width 320.
        foreach (var field in editor)
            UI.LabelledControl(fields, field.Unit.Length > 0 ? L.T(field.Label) + " (" + L.T(field.Unit) + ")" : field.Label, field.Input, 320);
        editorCard.Controls.Add(fields);
        var load = UI.Button("Baca semula");
        var save = UI.Button("Simpan", true);
        load.Click += LoadEditorClick;
        save.Click += SaveEditorClick;
        editorCard.Controls.Add(UI.Row(load, save));
        editorCard.Controls.Add(editorStatus);
        content.Controls.Add(editorCard);

        content.Controls.Add(BuildHiddenPowerCard());
        content.Controls.Add(BuildTimerCard());

        var priorityCard = UI.Card("Prioriti Proses", "Beri apl yang sedang berjalan prioriti CPU Tinggi. Prioriti asal dipulihkan apabila SelteVik ditutup.", "\uE9D9");
        raise.Click += RaisePriorityClick;
        reload.Click += RefreshProcessesClick;
        priorityCard.Controls.Add(processes);
        priorityCard.Controls.Add(UI.Row(raise, reload));
        priorityCard.Controls.Add(priorityStatus);
        content.Controls.Add(priorityCard);

        // The plans and the editor are read each time the page shows, since the active plan may
        // have changed while it was hidden.
        page.VisibleChanged += async (_, _) =>
        {
            // Hiding the page does nothing. Only showing it triggers the reads.
            if (!page.Visible) return;
            LoadPlans();
            await LoadEditor();
        };
        return page;
    }

    /// <summary>
    /// Runs an optional power action off the UI thread, then shows the active plan and whether a
    /// Boost session waits to be restored, and reads the plan list and the editor again.
    /// </summary>
    async Task UpdatePower(string? busyText = null, Func<string>? action = null)
    {
        // Both session buttons stay disabled while the state is unknown, so a second click cannot
        // overlap the read.
        boost.Enabled = restore.Enabled = false;
        if (busyText != null) status.Text = busyText;
        // The optional action runs inside ReadPowerState on the worker, so its result or error
        // comes back with the fresh state.
        var (plan, pending, message, error) = await Task.Run(() => ReadPowerState(action));
        activePlan.Text = L.F("Pelan aktif: {0}", plan);
        // Exactly one of the two buttons is enabled. A pending session allows only Restore, and no
        // session allows only Boost.
        boost.Enabled = !pending;
        restore.Enabled = pending;
        // An error wins over the action's message, and either wins over the default session text.
        status.Text = error ?? message ?? L.T(pending ? "Sesi Boost aktif. Pilih Pulihkan Sesi apabila selesai." : "Tiada sesi Boost aktif.");
        // The plan list and the editor are on the Power page; until it is built (at start, for
        // one), showing it reads them.
        if (pendingPages.ContainsKey("power")) return;
        LoadPlans();
        await LoadEditor();
    }

    string RestoreMessage()
    {
        // session.Restore reports whether there was a session to undo, and that picks the message.
        return L.T(session.Restore() ? "Pelan kuasa asal dipulihkan." : "Tiada sesi Boost untuk dipulihkan.");
    }

    async void LoadPlans()
    {
        List<PowerPlan> plans;
        // On failure the old rows stay and only the status label shows the error.
        try { plans = await Task.Run(session.Plans); }
        catch (Exception ex) { powerStatus.Text = ex.Message; return; }
        Fill(planList, plans.Select(plan =>
        {
            // The active plan gets no button, since activating it again would change nothing.
            if (plan.Active) return ListRow(plan.Name, L.T("Aktif") + " · " + plan.Id);
            var activate = UI.Button("Jadikan Aktif");
            // Each button's closure captures its own plan, so a click activates the plan of that
            // row.
            activate.Click += async (_, _) => await PowerAction(L.F("Mengaktifkan {0}…", plan.Name), () => ActivatePowerPlan(plan), L.F("{0} kini aktif.", plan.Name));
            return ListRow(plan.Name, plan.Id.ToString(), activate);
        }));
    }

    /// <summary>
    /// A PRO power change off the UI thread; the active plan, the plan list and the editor are
    /// read again afterwards, whether or not it worked.
    /// </summary>
    async Task PowerAction(string busyText, Action action, string done, Label? label = null)
    {
        label ??= powerStatus;
        // A failed premium check returns before anything runs, and UpdatePower is not called
        // either.
        if (!await VerifyPremiumAsync()) return;
        // `working` is lowered in finally, even when the action throws, so settings changes are
        // not blocked for good.
        working++;
        label.Text = busyText;
        try
        {
            await Task.Run(action);
            label.Text = done;
        }
        catch (Exception ex) { label.Text = ex.Message; }
        finally { working--; }
        // Runs after success or failure, so the buttons and lists match the real state of the
        // plans.
        await UpdatePower();
    }

    /// <summary>
    /// Installs a SelteVik plan: a copy of High Performance under the given name that keeps the
    /// CPU at full speed on mains power; the laptop plan lets it slow down on battery.
    /// </summary>
    Task InstallPlan(string name, bool laptop) => PowerAction(L.F("Memasang {0}…", name), () =>
    {
        // The new scheme's GUID is taken from the powercfg output as the first text shaped like a
        // GUID.
        var copy = PowerSession.RunPowerCfg("/duplicatescheme", HighPlan);
        var id = System.Text.RegularExpressions.Regex.Match(copy, "[0-9a-f]{8}(-[0-9a-f]{4}){3}-[0-9a-f]{12}", System.Text.RegularExpressions.RegexOptions.IgnoreCase).Value;
        // Without a GUID nothing is renamed or activated. The trimmed output becomes the message
        // that PowerAction shows.
        if (id.Length == 0) throw new InvalidOperationException(copy.Trim());
        PowerSession.RunPowerCfg("/changename", id, name);
        // On AC the minimum processor state and the core-parking minimum are both 100.
        SetPowerValue("/setacvalueindex", "SUB_PROCESSOR", "PROCTHROTTLEMIN", 100, id);
        SetPowerValue("/setacvalueindex", "SUB_PROCESSOR", "CPMINCORES", 100, id);
        // On battery the minimum processor state is 5 for the laptop plan and 100 for the desktop
        // plan.
        SetPowerValue("/setdcvalueindex", "SUB_PROCESSOR", "PROCTHROTTLEMIN", laptop ? 5 : 100, id);
        PowerSession.RunPowerCfg("/setactive", id);
    }, L.F("{0} dipasang dan diaktifkan.", name));

    /// <summary>
    /// The active plan is looked up at call time, so the export always matches the plan in force
    /// right then.
    /// </summary>
    void ExportActivePowerPlan(string path) => PowerSession.RunPowerCfg("/export", path, session.Active().Plan.ToString());

    /// <summary>Reads the active plan's values into the editor; minutes are stored as seconds.</summary>
    async Task LoadEditor()
    {
        editorStatus.Text = L.T("Membaca pelan aktif…");
        try
        {
            // ReadPowerValues gives one nullable value per editor field, in the same order as
            // `editor`.
            var values = await Task.Run(ReadPowerValues);
            for (var i = 0; i < editor.Length; i++)
                if (values[i] is { } value) editor[i].Input.Value = Math.Min(editor[i].Max, value / editor[i].Scale);
            editorStatus.Text = L.T("Nilai pelan aktif dibaca.");
        }
        catch (Exception ex) { editorStatus.Text = ex.Message; }
    }

    async Task SaveEditor()
    {
        if (!await VerifyPremiumAsync()) return;
        // The inputs are read here on the UI thread, before the worker starts. The cast drops any
        // fraction before scaling, so 10 with a Scale of 60 is saved as 600.
        var values = editor.Select(field => (field, value: (int)field.Input.Value * field.Scale)).ToList();
        working++;
        editorStatus.Text = L.T("Menyimpan…");
        try
        {
            await Task.Run(() =>
            {
                // The target is the plan active when the save runs, not the one active when the
                // editor was read.
                var id = session.Active().Plan.ToString();
                foreach (var (field, value) in values)
                {
                    // The same value goes to both the AC and DC indexes, matching the card text.
                    SetPowerValue("/setacvalueindex", field.Group, field.Setting, value, id);
                    SetPowerValue("/setdcvalueindex", field.Group, field.Setting, value, id);
                }
                // Windows reads the changed indexes only when the plan is activated again.
                PowerSession.RunPowerCfg("/setactive", id);
            });
            editorStatus.Text = L.T("Tetapan pelan aktif disimpan.");
        }
        catch (Exception ex) { editorStatus.Text = ex.Message; }
        finally { working--; }
    }

    /// <summary>Lists the running apps that can be given a higher priority.</summary>
    async Task LoadProcesses()
    {
        // Reload stays disabled during the scan, so two scans cannot fill the list at once.
        reload.Enabled = false;
        try
        {
            var choices = await Task.Run(PriorityBooster.Candidates);
            // The list is cleared only after Candidates returns. A failed scan therefore keeps the
            // old entries.
            processes.Items.Clear();
            processes.Items.AddRange([.. choices]);
            // The first app is selected, so Raise can act at once.
            if (processes.Items.Count > 0) processes.SelectedIndex = 0;
            priorityStatus.Text = L.F("{0} apl berjalan.", processes.Items.Count);
        }
        catch (Exception ex) { priorityStatus.Text = ex.Message; }
        finally
        {
            reload.Enabled = true;
            // Raise is enabled only when the list has entries. This also holds after a failed
            // scan.
            raise.Enabled = processes.Items.Count > 0;
        }
    }
}
