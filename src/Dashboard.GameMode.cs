/*
 * Builds the game-related parts of the dashboard and runs their actions: the game filter page, the
 * Game Mode page and the RAM cleaner card. On the filter page every control and both timers go to
 * one GameFilterState, which owns their handlers. StartGameMode and StopGameMode run their slow
 * work on the thread pool and raise the shared working counter while they run. AutoRamTick reads
 * that counter and holds off automatic cleaning until it is back to zero. The RAM card's toggle
 * and trigger handlers reset lastPurge, so AutoRamTick's 30 second minimum and its interval
 * trigger count from that change.
 */
using System.Drawing.Drawing2D;
using Microsoft.Win32;

namespace SelteVik;

sealed partial class Dashboard : Form
{
    /// <summary>
    /// Lays out four cards: target window, upscaling, frame measurement and colour tuning. The two
    /// timers are also stored in gameFilterTimer and gameFilterMeasureTimer, so StopGameFilter and
    /// StopGameFilterMeasurement can reach them without the state object.
    /// </summary>
    Control BuildGameFilters()
    {
        var (page, root) = UI.Page();
        var target = UI.Card("Tetingkap game", "Pilih tetingkap game untuk upscaling atau pelarasan warna.", "\uE7FC");
        var window = new FlatComboBox { Width = 340, AccessibleName = L.T("Tetingkap game") };
        Button refreshWindows = UI.Button("Muat semula tetingkap"), start = UI.Button("Hidupkan penapis", true), stop = UI.Button("Matikan penapis");
        var filterStatus = UI.Label("", 10f, Theme.Muted, false, true);
        target.Controls.Add(UI.Row(window, refreshWindows));
        target.Controls.Add(UI.Row(start, stop));
        target.Controls.Add(filterStatus);
        root.Controls.Add(target);
        var upscaleCard = UI.Card("Upscaling spatial",
            "Tetapkan resolusi game yang lebih rendah dalam mod bertetingkap. SelteVik membesarkan imej mengikut skrin dan menajamkan butiran.",
            "\uE7F4");
        var strength = new FlatComboBox { Width = 170, AccessibleName = L.T("Pratetap upscaling") };
        strength.Items.AddRange([L.T("Prestasi"), L.T("Lembut"), L.T("Seimbang"), L.T("Tajam")]);
        strength.SelectedIndex = 2;
        // Indexed in step with the strength items: Prestasi 0, Lembut 0.15, Seimbang 0.42, Tajam
        // 0.78, so the default index 2 gives 0.42.
        var strengths = (float[])[0f, .15f, .42f, .78f];
        var startUpscale = UI.Button("Hidupkan upscaling", true);
        var stopUpscale = UI.Button("Matikan upscaling");
        var upscaleStatus = UI.Label("", 10f, Theme.Muted, false, true);
        upscaleCard.Controls.Add(UI.Row(UI.Label("Pratetap upscaling", 10f, Theme.Ink, false, false), strength));
        upscaleCard.Controls.Add(UI.Row(startUpscale, stopUpscale));
        upscaleCard.Controls.Add(upscaleStatus);
        upscaleCard.Controls.Add(UI.Label("Gunakan papan kekunci atau alat kawalan. Untuk menu yang bergantung pada kedudukan tetikus, tekan Alt+Tab dan matikan upscaling.", 9.5f, Theme.Muted, false, true));
        root.Controls.Add(upscaleCard);

        var measureCard = UI.Card("Pengukuran bingkai",
            "Bandingkan adegan yang sama dengan upscaling dimatikan dan dihidupkan. Kembali ke game selama beberapa saat untuk setiap ujian.",
            "\uE7F4");
        var measure = UI.Button("Ukur prestasi");
        var endMeasure = UI.Button("Hentikan pengukuran");
        var measureStatus = UI.Label("", 10f, Theme.Muted, false, true);
        var gameReading = UI.Label("", 10f, Theme.Muted, false, true);
        var directReading = UI.Label("", 10f, Theme.Muted, false, true);
        var upscaleReading = UI.Label("", 10f, Theme.Muted, false, true);
        measureCard.Controls.Add(UI.Row(measure, endMeasure));
        measureCard.Controls.Add(measureStatus);
        measureCard.Controls.Add(gameReading);
        measureCard.Controls.Add(directReading);
        measureCard.Controls.Add(upscaleReading);
        root.Controls.Add(measureCard);

        var tune = UI.Card("Pelarasan warna", "Buka game dalam mod bertetingkap atau Borderless untuk menggunakan pelarasan warna.", "\uE790");
        var presets = new FlatComboBox { Width = 215, AccessibleName = L.T("Pratetap warna") };
        // "Tersuai" is appended after every preset, so its index equals the number of
        // GameFilterPresets, one past the last real preset.
        presets.Items.AddRange([.. GameFilterPresets.Select(preset => L.T(preset.Name)), L.T("Tersuai")]);
        tune.Controls.Add(UI.Row(UI.Label("Pratetap warna", 10f, Theme.Ink, false, false), presets));
        var values = new NumericUpDown[4];
        // Each tuple gives the label and the inclusive range for the NumericUpDown at the same
        // index in values.
        var ranges = new[]
        {
            ("Kecerahan", -20, 25), ("Kontras", 60, 140), ("Ketepuan warna", 0, 160), ("Suhu warna", -40, 40)
        };
        var grid = new TableLayoutPanel { AutoSize = true, Dock = DockStyle.Top, ColumnCount = 2 };
        grid.ColumnStyles.Add(new(SizeType.AutoSize));
        grid.ColumnStyles.Add(new(SizeType.AutoSize));
        for (var i = 0; i < ranges.Length; i++)
        {
            var (labelText, low, high) = ranges[i];
            // Clamping 0 into the range starts each field at zero where the range allows it;
            // Kontras (60–140) has no zero, so it starts at 60.
            var value = new NumericUpDown
            {
                Minimum = low, Maximum = high,
                Value = Math.Clamp(0, low, high), AccessibleName = L.T(labelText)
            };
            values[i] = value;
            var label = UI.Label(labelText, 10f, Theme.Ink, false, false);
            label.Anchor = AnchorStyles.Left;
            label.Margin = new(0, 0, 24, 0);
            grid.Controls.Add(label, 0, i);
            grid.Controls.Add(new Field(value, 115), 1, i);
        }
        tune.Controls.Add(grid);
        root.Controls.Add(tune);

        // The filter timer ticks every 24 ms, about 41 times a second; the measurement timer ticks
        // every 750 ms.
        var filterTimer = gameFilterTimer = new() { Interval = 24 };
        var measureTimer = gameFilterMeasureTimer = new() { Interval = 750 };
        var state = new GameFilterState
        {
            owner = this, values = values, windows = window, refresh = refreshWindows, start = start, stop = stop,
            startUpscale = startUpscale, stopUpscale = stopUpscale, strength = strength, strengths = strengths,
            measure = measure, endMeasure = endMeasure, measureStatus = measureStatus, gameReading = gameReading,
            directReading = directReading, upscaleReading = upscaleReading, measureTimer = measureTimer,
            measureCard = measureCard, status = filterStatus, presets = presets, upscaleStatus = upscaleStatus,
            upscaleCard = upscaleCard, filterTimer = filterTimer,
        };
        measure.Click += state.MeasureClick;
        endMeasure.Click += state.EndMeasureClick;
        measureTimer.Tick += state.MeasureTick;
        presets.SelectedIndexChanged += state.PresetChanged;
        foreach (var value in values)
        {
            value.ValueChanged += state.ValueChanged;
        }
        // The preset is selected after the handlers are attached so its values flow through
        // PresetChanged.
        presets.SelectedIndex = 1;
        startUpscale.Click += state.StartUpscaleClick;
        stopUpscale.Click += state.StopUpscaleClick;
        window.SelectedIndexChanged += state.WindowChanged;
        refreshWindows.Click += state.RefreshClick;
        // Measurement is stopped with the overlay and the upscaler, and the buttons are refreshed
        // last to match the new state.
        stop.Click += (sender, e) => { StopGameFilterMeasurement(); state.StopClick(sender, e); };
        start.Click += state.StartClick;
        filterTimer.Tick += state.FilterTick;
        // Fills the window list once while the page is built; the refresh button repeats this
        // later.
        state.RefreshWindows();
        return page;
    }

    /// <summary>
    /// Every step is null-conditional and the fields are cleared after disposal, so a second call
    /// finds nothing left to stop.
    /// </summary>
    void StopGameFilter()
    {
        gameFilterTimer?.Stop();
        gameFilterOverlay?.Dispose();
        gameFilterOverlay = null;
        gameUpscaler?.Dispose();
        gameUpscaler = null;
    }

    /// <summary>
    /// The metrics object is detached from the field before it is disposed on the thread pool, so
    /// the next call sees no metrics. That call returns the stored task, and callers can await the
    /// same disposal instead of starting another. If no measurement was ever started, the return
    /// value can be null.
    /// </summary>
    Task? StopGameFilterMeasurement()
    {
        gameFilterMeasureTimer?.Stop();
        if (gameFilterMetrics is not { } metrics) return gameFilterMeasureStop;
        gameFilterMetrics = null;
        return gameFilterMeasureStop = Task.Run(metrics.Dispose);
    }

    /// <summary>
    /// Builds a drop-down-only combo box with the dashboard's flat colours.
    /// </summary>
    static FlatComboBox RamChoices() => new FlatComboBox
    {
        DropDownStyle = ComboBoxStyle.DropDownList, FlatStyle = FlatStyle.Flat,
        Width = 290, BackColor = Theme.Raised, ForeColor = Theme.Ink
    };

    Control BuildGameMode()
    {
        var (page, root) = UI.Page();
        var hero = new HeroPanel
        {
            Dock = DockStyle.Top, Padding = new(30, 24, 30, 24),
            Margin = new(0, 0, 0, 16), Radius = 18f
        };
        hero.Controls.Add(UI.Label("SATU KLIK SEBELUM BERMAIN", 8.5f, Theme.Accent, true, true));
        hero.Controls.Add(gameState);
        hero.Controls.Add(UI.Label(
            "Hentikan gangguan latar, beri CPU dan RAM sepenuhnya kepada game. Semua dipulihkan apabila anda hentikan Mod Game atau tutup SelteVik.",
            10.5f, Theme.HeroText, false, true));
        var buttons = UI.Row(gameStart, gameStop);
        buttons.Margin = new(0, 12, 0, 0);
        hero.Controls.Add(buttons);
        hero.Controls.Add(gameStatus);
        root.Controls.Add(hero);
        root.Controls.Add(BuildPerformanceOverlay());

        // Each ToggleRow call adds a row to the card and returns its switch; StartGameMode reads
        // these switches through the opt* fields.
        var card = UI.Card("Apa yang Mod Game lakukan", null, "\uE713");
        optPlan = ToggleRow(card, "Pelan kuasa High Performance",
            "CPU kekal pada kelajuan tinggi (Sesi Boost).", true);
        optApps = ToggleRow(card, "Turunkan prioriti apl latar",
            "Pelayar, OneDrive, Teams, Spotify dan lain-lain diberi prioriti Below Normal " +
            "supaya game didahulukan.", true);
        optServices = ToggleRow(card, "Hentikan servis latar sementara",
            "Windows Search, SysMain, Telemetri, Peta, Pelaporan Ralat, Windows Update dan Delivery " +
            "Optimization dijeda dan dimulakan semula selepas itu.", true);
        optRam = ToggleRow(card, "Kosongkan RAM standby semasa mula",
            "Bebaskan cache fail dalam RAM supaya game mendapat memori kosong.", true);
        AddGameModeExtras(card);
        root.Controls.Add(card);
        root.Controls.Add(BuildLagCard());

        var ramCard = UI.Card("Pembersih RAM", "Pembersihan RAM manual dan automatik kini ada dalam halaman RAM.", "\uE964");
        var openRam = UI.Button("Buka halaman RAM");
        openRam.Click += (_, _) => ShowPage("ram");
        ramCard.Controls.Add(UI.Row(openRam));
        root.Controls.Add(ramCard);

        // ── Proses Paling Berat ──
        var heavyCard = UI.Card("Proses Paling Berat",
            "Apl yang paling banyak menggunakan RAM sekarang. Turunkan prioriti atau tamatkan yang tidak diperlukan.", "\uE9D9");
        var refresh = UI.Button("Muat semula");
        refresh.Click += (_, _) => RefreshHeavy();
        heavyCard.Controls.Add(heavyList);
        heavyCard.Controls.Add(UI.Row(refresh));
        heavyCard.Controls.Add(heavyStatus);
        root.Controls.Add(heavyCard);

        // Stop stays disabled until StartGameMode succeeds, and it is enabled there.
        gameStop.Enabled = false;
        gameStart.Click += async (_, _) => await StartGameMode();
        gameStop.Click += async (_, _) => await StopGameMode();
        // The heavy-process list is refreshed each time the page becomes visible, and again on
        // demand.
        page.VisibleChanged += (_, _) =>
        {
            if (page.Visible) RefreshHeavy();
        };
        return page;
    }

    Control BuildRamCleaner()
    {
        var card = UI.Card("Bersihkan Memori",
            "Membersihkan kawasan yang dipilih di bawah. Windows biasanya menggunakan semula cache " +
            "standby dengan sendirinya, jadi bersihkan hanya apabila RAM hampir penuh atau sebelum game berat.", "\uE945");
        cleanRamNow.Text = L.T("⚡  Bersihkan RAM sekarang");
        card.Controls.Add(UI.Row(cleanRamNow));
        // A manual clean passes false where AutoRamTick passes true, and is tagged "Manual"
        // instead of "Auto".
        cleanRamNow.Click += async (_, _) => await CleanRam(cleanRamNow, null, false, "Manual");
        autoRam = ToggleRow(card, "Hidupkan pembersihan automatik",
            "Berjalan selagi SelteVik dibuka, termasuk ketika tersembunyi di tray. Minimum 30 saat antara percubaan.", false);
        // The switch's own Click handler from ToggleRow was attached first, so it has already
        // flipped On before this runs. Resetting lastPurge makes the 30 second minimum and the
        // interval trigger count from this change.
        autoRam.Click += (_, _) =>
        {
            lastPurge = Environment.TickCount64;
            SyncAutoCleanFromPage();
        };
        ramTrigger.AccessibleName = L.T("Pencetus pembersihan RAM automatik");
        ramTrigger.Items.AddRange([L.T("RAM tersedia kurang daripada"), L.T("Penggunaan RAM sekurang-kurangnya"), L.T("Bersihkan setiap")]);
        ramTrigger.SelectedIndex = 0;
        ramTrigger.SelectedIndexChanged += (_, _) =>
        {
            // Example: choosing index 1 gives a range of 50–100 in steps of 1, a default of 90 and
            // the unit "%".
            var (min, max, inc, def, unit) = AutoCleanRange(ramTrigger.SelectedIndex);
            // applyingTray is raised while the range changes, so the autoRamLimit.ValueChanged
            // handler does not sync the half-updated values. The previous value is restored
            // afterwards, so a nested call keeps the caller's flag.
            var previous = applyingTray;
            applyingTray = true;
            try
            {
                // Dropping Minimum to 0 first keeps the new Maximum above the current Minimum.
                // This matters when switching from MB (minimum 256) to percent (maximum 100).
                autoRamLimit.Minimum = 0;
                autoRamLimit.Maximum = max;
                autoRamLimit.Minimum = min;
                autoRamLimit.Increment = inc;
                autoRamLimit.Value = def;
                ramUnit.Text = unit;
            }
            finally { applyingTray = previous; }
            // A trigger change made while applyingTray was already set is not synced back and does
            // not restart the purge timing.
            if (!applyingTray)
            {
                lastPurge = Environment.TickCount64;
                SyncAutoCleanFromPage();
            }
        };
        autoRamLimit.ValueChanged += (_, _) =>
        {
            if (!applyingTray) SyncAutoCleanFromPage();
        };
        ApplyAutoCleanToPage();
        ramUnit.Margin = new(2, 13, 0, 0);
        card.Controls.Add(UI.Row(ramTrigger, new Field(autoRamLimit, 110), ramUnit));
        card.Controls.Add(autoRamStatus);
        return card;
    }

    /// <summary>
    /// Maps the trigger index to its limits: 1 is a usage percentage (50–100, default 90), 2 is an
    /// interval in minutes (1–1440, default 30). Any other index is available RAM in MB (256–16384
    /// in steps of 256, default 1024).
    /// </summary>
    static (int Min, int Max, int Inc, int Default, string Unit) AutoCleanRange(int trigger) => trigger switch
    {
        1 => (50, 100, 1, 90, "%"),
        2 => (1, 1440, 1, 30, L.T("minit")),
        _ => (256, 16384, 256, 1024, "MB"),
    };

    /// <summary>
    /// Index 0 and any unmatched index, including -1 for no selection, fall back to the
    /// standby-list clean.
    /// </summary>
    MemoryCleanMode SelectedRamMethod() => ramMethod.SelectedIndex switch
    {
        1 => MemoryCleanMode.LowPriorityStandby,
        2 => MemoryCleanMode.WorkingSets,
        _ => MemoryCleanMode.Standby
    };

    /// <summary>
    /// The text column takes all the spare width (100%) and the toggle column sizes to its content,
    /// which keeps the switch against the right edge.
    /// </summary>
    static ToggleSwitch ToggleRow(TableLayoutPanel card, string title, string detail, bool on = false)
    {
        var row = new TableLayoutPanel
        {
            ColumnCount = 2, AutoSize = true, Dock = DockStyle.Top,
            BackColor = Color.Transparent, Margin = new(0, 8, 0, 4)
        };
        row.ColumnStyles.Add(new(SizeType.Percent, 100));
        row.ColumnStyles.Add(new(SizeType.AutoSize));
        var text = UI.Stack(0);
        var heading = UI.Label(title, 10.5f, Theme.Ink, true, true);
        heading.Margin = Padding.Empty;
        text.Controls.Add(heading);
        text.Controls.Add(UI.Label(detail, 9.5f, Theme.Muted, false, true));
        var toggle = new ToggleSwitch { On = on, Anchor = AnchorStyles.Right };
        // The switch flips itself on click. Handlers that callers attach to the returned switch
        // run after this one and see the new state.
        toggle.Click += (_, _) => toggle.On = !toggle.On;
        row.Controls.Add(text, 0, 0);
        row.Controls.Add(toggle, 1, 0);
        card.Controls.Add(row);
        return toggle;
    }

    async Task StartGameMode()
    {
        gameStart.Enabled = false;
        gameStatus.Text = L.T("Memulakan Mod Game…");
        // While working is above zero, AutoRamTick skips automatic cleaning; the finally block
        // always takes it back down.
        working++;
        try
        {
            // The Boost session is only started when its option is on and the boost control is
            // enabled.
            if (optPlan.On && boost.Enabled)
                await UpdatePower(L.T("Mengaktifkan Boost…"), () =>
                {
                    session.Start();
                    return L.T("Sesi Boost aktif (Mod Game).");
                });
            // Snapshot UI state before going off-thread.
            var apps = optApps.On;
            var services = optServices.On;
            var ram = optRam.On;
            var eco = optEco.On;
            var isolate = optIsolate.On;
            var launchers = optLaunchers.On;
            var message = await Task.Run(() =>
            {
                var output = booster.Start(apps, services, eco, isolate);
                if (launchers)
                {
                    // A failed launcher trim is dropped silently, leaving the booster message
                    // unchanged.
                    try { output += " " + L.F("Pelancar: {0} RAM dikosongkan.", Cleaner.Size(GameBooster.TrimLaunchers())); }
                    catch { /* launcher RAM is optional */ }
                }
                if (ram)
                {
                    // A failed purge does not fail the start; its error text is appended to the
                    // status instead.
                    try { output += " " + L.F("{0} RAM dibebaskan.", Cleaner.Size(MemoryCleaner.PurgeStandbyList())); }
                    catch (Exception error) { output += " RAM: " + error.Message; }
                }
                return output;
            });
            gameStatus.Text = message + StartGameModeExtras();
            gameState.Text = L.T("🎮  Mod Game AKTIF");
            gameState.ForeColor = Theme.Accent;
            // Stop is enabled only on success. On an exception, Start is re-enabled instead, so
            // the user can retry.
            gameStop.Enabled = true;
        }
        catch (Exception error)
        {
            gameStatus.Text = error.Message;
            gameStart.Enabled = true;
        }
        finally { working--; }
    }

    async Task StopGameMode()
    {
        gameStop.Enabled = false;
        gameStatus.Text = L.T("Memulihkan…");
        working++;
        try
        {
            // The extras are undone first, on the UI thread, before the booster restores the
            // system off-thread.
            StopGameModeExtras();
            gameStatus.Text = await Task.Run(booster.Stop);
            // The power plan is restored only when the restore control is enabled.
            if (restore.Enabled)
                await UpdatePower(L.T("Memulihkan pelan kuasa…"), RestoreMessage);
        }
        catch (Exception error)
        {
            gameStatus.Text = error.Message;
        }
        finally
        {
            working--;
            gameState.Text = L.T("Mod Game tidak aktif");
            gameState.ForeColor = Theme.Ink;
            gameStart.Enabled = true;
        }
    }

    /// <summary>
    /// Runs only when auto clean is on, no purge is in progress, nothing holds working, and at
    /// least 30 000 ms have passed since lastPurge.
    /// </summary>
    async void AutoRamTick()
    {
        var elapsed = Environment.TickCount64 - lastPurge;
        if (!traySettings.AutoClean || purging || working != 0
            || elapsed < 30_000) return;
        // The stored trigger and limit are clamped to the ranges from AutoCleanRange, so an
        // out-of-range stored value still gives a usable threshold.
        var trigger = Math.Clamp(traySettings.Trigger, 0, 2);
        var (_, max, _, _, _) = AutoCleanRange(trigger);
        var amount = Math.Clamp(traySettings.Limit, AutoCleanRange(trigger).Min, max);
        // Examples: trigger 0 with 1024 MB is due when the reported available memory is above zero
        // and below 1 073 741 824 bytes. A reading of 0 is never due. Trigger 1 with 90 treats
        // Used as a fraction, so 0.92 becomes 92, which is due. Trigger 2 with 30 is due once 1
        // 800 000 ms have passed since lastPurge.
        var due = trigger switch
        {
            1 => SystemMonitor.Ram().Used * 100d >= amount,
            2 => elapsed >= amount * 60_000L,
            _ => SystemMonitor.AvailableRamBytes() is var available
                 && available > 0 && available < (ulong)amount * 1024UL * 1024UL
        };
        if (due) await CleanRam(cleanRamNow, null, true, "Auto");
    }
}
