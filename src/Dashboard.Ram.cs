using System.Media;

namespace SelteVik;

sealed partial class Dashboard
{
    // RAM page state: the auto-clean switch lives on the page, applyingTray tells its handlers
    // that tray settings are being copied in, purging stops overlapping cleans.
    ToggleSwitch? autoRam;
    bool applyingTray;
    bool purging;

    Control BuildRamPage()
    {
        var (page, content) = UI.Page();

        // Three rows of used / available / total: physical memory, commit charge and the
        // process address space, each with a meter of the used share.
        var readout = UI.Card("Memori Sekarang", null, "\uE964");
        var grid = new TableLayoutPanel { ColumnCount = 4, AutoSize = true, Dock = DockStyle.Top, BackColor = Color.Transparent };
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 230));
        for (var i = 0; i < 3; i++) grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.3f));
        string[] heads = ["", "Digunakan", "Tersedia", "Jumlah"];
        for (var c = 0; c < 4; c++) grid.Controls.Add(UI.Label(heads[c], 9f, Theme.Muted, true), c, 0);
        string[] rows = ["RAM fizikal", "Commit (RAM + fail halaman)", "Ruang alamat maya"];
        for (var r = 0; r < 3; r++)
        {
            var name = UI.Stack(0);
            name.Controls.Add(UI.Label(rows[r], 10f, Theme.Ink, true));
            memoryMeters[r].Dock = DockStyle.Top;
            name.Controls.Add(memoryMeters[r]);
            grid.Controls.Add(name, 0, r + 1);
            for (var c = 0; c < 3; c++) grid.Controls.Add(memoryValues[r * 3 + c], c + 1, r + 1);
        }
        readout.Controls.Add(grid);
        readout.Controls.Add(ramStatus);
        content.Controls.Add(readout);

        content.Controls.Add(BuildRamCleaner());

        var areas = UI.Card("Kawasan Pembersihan",
            "Kawasan yang dibersihkan oleh butang, tray, kekunci pintas dan pembersihan automatik. Kawasan bertanda * boleh membekukan PC seketika.", "\uE71D");
        foreach (var mode in AllAreas)
        {
            var toggle = ToggleRow(areas, L.T(MemoryCleaner.Label(mode)) + (Array.IndexOf(MemoryCleaner.Freezing, mode) >= 0 ? " *" : ""), "", traySettings.Areas.Contains(mode));
            // ToggleRow flips the switch on click; ToggleArea decides the real state (the last
            // area can't be turned off, a freezing area asks first), so the switch is set back
            // to what it returns.
            toggle.Click += (_, _) => toggle.On = ToggleArea(mode);
            areaToggles[mode] = toggle;
        }
        content.Controls.Add(areas);

        var method = UI.Card("Kaedah Pantas", "Bersihkan satu kawasan sahaja tanpa mengubah pilihan kawasan di atas.", "\uE945");
        ramMethod.AccessibleName = L.T("Kaedah pembersihan");
        ramMethod.Items.AddRange([L.T(MemoryCleaner.Label(MemoryCleanMode.Standby)), L.T(MemoryCleaner.Label(MemoryCleanMode.LowPriorityStandby)), L.T(MemoryCleaner.Label(MemoryCleanMode.WorkingSets))]);
        ramMethod.SelectedIndex = 0;
        var cleanMethod = UI.Button("Bersihkan");
        cleanMethod.Click += async (_, _) => await CleanRam(cleanMethod, [SelectedRamMethod()], false, "Manual");
        method.Controls.Add(UI.Row(ramMethod, cleanMethod));
        content.Controls.Add(method);

        var hotkey = UI.Card("Kekunci Pintas", "Bersihkan RAM dari mana-mana apl, termasuk ketika bermain, dengan satu kombinasi kekunci.", "\uE765");
        var keys = RamChoices();
        keys.AccessibleName = L.T("Kekunci pintas pembersihan RAM");
        keys.Items.AddRange([.. HotkeyOptions.Select(o => L.T(o.Label))]);
        keys.SelectedIndex = Math.Clamp(traySettings.Hotkey, 0, HotkeyOptions.Length - 1);
        keys.SelectionChangeCommitted += (_, _) =>
        {
            traySettings.Hotkey = keys.SelectedIndex;
            traySettings.Save(TrayFile);
            RegisterCleanHotkey();
            hotkeyStatus.Text = hotkeyError ?? "";
        };
        hotkeyStatus.Text = hotkeyError ?? "";
        hotkey.Controls.Add(UI.Row(keys));
        hotkey.Controls.Add(hotkeyStatus);
        content.Controls.Add(hotkey);

        RefreshRamPage();
        return page;
    }

    /// <summary>Refreshes the memory readout; the timer calls it while the RAM page shows.</summary>
    void RefreshRamPage()
    {
        SystemMonitor.MemoryStatus memory;
        try
        {
            memory = SystemMonitor.Memory();
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or DllNotFoundException or EntryPointNotFoundException)
        {
            ramStatus.Text = ex.Message;
            return;
        }
        (ulong Total, ulong Free)[] parts = [(memory.TotalPhys, memory.AvailPhys), (memory.TotalPageFile, memory.AvailPageFile), (memory.TotalVirtual, memory.AvailVirtual)];
        for (var i = 0; i < parts.Length; i++)
        {
            var (total, free) = parts[i];
            memoryValues[i * 3].Text = Cleaner.Size((long)(total - free));
            memoryValues[i * 3 + 1].Text = Cleaner.Size((long)free);
            memoryValues[i * 3 + 2].Text = Cleaner.Size((long)total);
            memoryMeters[i].Value = total == 0 ? 0d : (double)(total - free) / total;
        }
    }

    /// <summary>Puts the area switches in line with the saved areas after the tray changed them.</summary>
    void RefreshAreaToggles()
    {
        foreach (var (mode, toggle) in areaToggles) toggle.On = traySettings.Areas.Contains(mode);
    }

    /// <summary>
    /// Cleans the given areas, or the saved ones when none are given. An automatic clean leaves
    /// out the areas that can freeze the PC unless the settings allow them.
    /// </summary>
    async Task CleanRam(Button button, MemoryCleanMode[]? areas, bool auto, string source)
    {
        if (purging) return;
        areas ??= auto && !traySettings.AllowFreezingOnAuto
            ? [.. traySettings.Areas.Where(a => Array.IndexOf(MemoryCleaner.Freezing, a) < 0)]
            : traySettings.Areas;
        if (areas.Length == 0) return;
        if (!auto && traySettings.ConfirmClean && !UI.Ask(this, L.F("Bersihkan {0}?", string.Join(", ", areas.Select(a => L.T(MemoryCleaner.Label(a))))), "Pembersih RAM", MessageBoxIcon.Question)) return;
        purging = true;
        button.Enabled = false;
        ramStatus.Text = L.T("Membersihkan RAM…");
        try
        {
            var before = SystemMonitor.Ram().Used;
            var result = await Task.Run(() => MemoryCleaner.Clean(areas));
            var after = SystemMonitor.Ram().Used;
            var message = L.F("{0} dibebaskan · RAM {1:P0} → {2:P0}", Cleaner.Size(result.Freed), before, after)
                + (result.Failed.Count > 0 ? " · " + L.F("Gagal: {0}", string.Join(", ", result.Failed.Select(L.T))) : "");
            ramStatus.Text = message;
            if (auto) autoRamStatus.Text = L.F("Pembersihan automatik terakhir {0:HH:mm}: {1}", DateTime.Now, message);
            if (traySettings.Log) LogClean(source, before, after, result, areas);
            if (traySettings.Sound) SystemSounds.Asterisk.Play();
            // The window may be hidden in the tray, so tray, hotkey and automatic cleans report
            // through a balloon when notifications are on.
            if (traySettings.Notify && source != "Manual") tray.ShowBalloonTip(3000, StartupTask, message, ToolTipIcon.Info);
        }
        catch (Exception ex) { ramStatus.Text = ex.Message; }
        finally
        {
            // The interval of the automatic trigger counts from the end of every clean.
            lastPurge = Environment.TickCount64;
            purging = false;
            button.Enabled = true;
        }
    }
}
