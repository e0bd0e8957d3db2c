/*
 * Runs the tray side of the window: it builds a dark context menu, draws a notification icon that
 * shows the current RAM percentage, registers a global clean hotkey that WndProc handles, and
 * routes tray clicks. Every menu toggle writes traySettings straight to tray.json. The Opening
 * handler re-reads those settings, so the menu's labels and check marks match changes made from
 * elsewhere. Auto-clean preferences are shared with the RAM page in both directions through
 * ApplyAutoCleanToPage and SyncAutoCleanFromPage. trayIconHandle holds the one native icon handle
 * that is alive at a time.
 */
namespace SelteVik;

sealed partial class Dashboard
{
    string TrayFile => Path.Combine(folder, "tray.json");

    void SetupTray()
    {
        // Draw every item with the dark palette of the rest of the app.
        trayMenu.Renderer = new DarkMenuRenderer { RoundedEdges = false };
        trayMenu.BackColor = Theme.Surface;
        trayMenu.ForeColor = Theme.Ink;
        trayMenu.Font = Theme.Text(10);
        trayMenu.ShowImageMargin = false;
        // The check margin is kept because the area, threshold and option items use check marks.
        trayMenu.ShowCheckMargin = true;

        trayShow = Item(L.T("Sembunyikan SelteVik"), (_, _) => ToggleWindow(), tag: null);
        trayShow.Font = Theme.Text(10, FontStyle.Bold);
        var cleanNow = Item(L.T("Bersihkan RAM sekarang"), async (_, _) => await CleanRam(cleanRamNow, null, false, "Tray"), tag: null);

        trayAreas = Item(L.T("Kawasan pembersihan"), null);
        foreach (var mode in AllAreas)
        {
            // Areas listed in MemoryCleaner.Freezing get a " *" suffix after their localized
            // label.
            var item = Item(L.T(MemoryCleaner.Label(mode)) + (Array.IndexOf(MemoryCleaner.Freezing, mode) >= 0 ? " *" : ""),
                (_, _) => ToggleArea(mode));
            // The mode is stored in Tag so that RefreshTrayChecks can cast it back.
            item.Tag = mode;
            trayAreas.DropDownItems.Add(item);
        }

        trayAbove = Item(L.T("Bersihkan apabila RAM melebihi"), null);
        // The "Mati" items carry no tag, which marks them as the off entry for Mark; each
        // threshold item is tagged with its int value.
        trayAbove.DropDownItems.Add(Item(L.T("Mati"), (_, _) => SetAutoClean(1, 0)));
        trayAbove.DropDownItems.Add(new ToolStripSeparator());
        foreach (var percent in AbovePercents)
            trayAbove.DropDownItems.Add(Item($"{percent}%", (_, _) => SetAutoClean(1, percent), percent));

        trayEvery = Item(L.T("Bersihkan setiap"), null);
        trayEvery.DropDownItems.Add(Item(L.T("Mati"), (_, _) => SetAutoClean(2, 0)));
        trayEvery.DropDownItems.Add(new ToolStripSeparator());
        foreach (var minutes in EveryMinutes)
            trayEvery.DropDownItems.Add(Item(L.F("{0} minit", minutes), (_, _) => SetAutoClean(2, minutes), minutes));

        // Starting game mode first makes sure the gamemode page exists. The balloon then reports
        // whatever gameStatus shows after the toggle.
        trayGame = Item(L.T("Mulakan Mod Game"), async (_, _) =>
        {
            if (booster.Active) await StopGameMode(); else { EnsurePage("gamemode"); await StartGameMode(); }
            tray.ShowBalloonTip(2500, StartupTask, gameStatus.Text, ToolTipIcon.Info);
        });

        var notify = Item(L.T("Notifikasi pembersihan"), (s, _) =>
        {
            traySettings.Notify = !traySettings.Notify;
            traySettings.Save(TrayFile);
        });
        var closeToTray = Item(L.T("Butang X sembunyikan ke tray"), (s, _) =>
        {
            traySettings.CloseToTray = !traySettings.CloseToTray;
            traySettings.Save(TrayFile);
        });
        trayStartup = Item(L.T("Mula bersama Windows"), async (_, _) => await ToggleStartup());
        var settings = Item(L.T("Tetapan"), null);
        var allSettings = Item(L.T("Semua tetapan RAM…"), (_, _) => { ShowWindow(); ShowPage("ram"); });
        settings.DropDownItems.AddRange(new ToolStripItem[]
        {
            allSettings, new ToolStripSeparator(),
            notify, closeToTray, trayStartup
        });

        trayMenu.Items.AddRange(new ToolStripItem[]
        {
            trayShow,
            new ToolStripSeparator(),
            cleanNow,
            trayAreas,
            trayAbove,
            trayEvery,
            new ToolStripSeparator(),
            trayGame,
            settings,
            new ToolStripSeparator(),
            Item(L.T("Keluar"), (_, _) => ExitFromTray())
        });
        // The menu is refreshed every time it opens, because window visibility, game mode and
        // settings can all change without going through the menu.
        trayMenu.Opening += async (_, _) =>
        {
            trayShow.Text = L.T(Visible ? "Sembunyikan SelteVik" : "Tunjukkan SelteVik");
            trayGame.Text = L.T(booster.Active ? "Hentikan Mod Game" : "Mulakan Mod Game");
            notify.Checked = traySettings.Notify;
            closeToTray.Checked = traySettings.CloseToTray;
            RefreshTrayChecks();
            // Read the startup state off the UI thread.
            trayStartup.Checked = await Task.Run(StartupEnabled);
        };

        tray.ContextMenuStrip = trayMenu;
        tray.MouseClick += (_, e) =>
        {
            // Left and middle clicks run the action codes saved in the settings, and right clicks
            // open the context menu.
            if (e.Button == MouseButtons.Left) TrayAction(traySettings.LeftClick);
            else if (e.Button == MouseButtons.Middle) TrayAction(traySettings.MiddleClick);
        };
        TopMost = traySettings.AlwaysOnTop;
        // The hotkey is bound to the window handle, and RegisterCleanHotkey does nothing without
        // one. It is therefore called here and also again whenever the handle is recreated.
        HandleCreated += (_, _) => RegisterCleanHotkey();
        RegisterCleanHotkey();
        tray.BalloonTipClicked += (_, _) => ShowWindow();
        // force makes the first draw happen no matter what trayPercent already holds.
        UpdateTrayIcon(true);
        tray.Visible = true;
    }

    ToolStripMenuItem Item(string text, EventHandler? click, object? tag = null)
    {
        var item = new ToolStripMenuItem(text) { ForeColor = Theme.Ink, BackColor = Theme.Surface, Tag = tag };
        if (click is not null) item.Click += click;
        item.DropDown.BackColor = Theme.Surface;
        return item;
    }

    void UpdateTrayIcon(bool force = false)
    {
        var (fraction, status) = SystemMonitor.Ram();
        // For example, a fraction of 0.734 becomes 73.
        var percent = (int)Math.Round(fraction * 100);
        tray.Text = $"SelteVik\nRAM {percent}% · {status}\nCPU {cpu.Text} · GPU {gpu.Text}";
        // The tooltip is refreshed on every call, but the icon is redrawn only when the rounded
        // percentage changes, unless force is set.
        if (!force && percent == trayPercent) return;
        trayPercent = percent;
        var size = SystemInformation.SmallIconSize.Width;
        using var bitmap = new Bitmap(size, size);
        nint handle;
        using (var g = Graphics.FromImage(bitmap))
        {
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
            // The percentage is checked against the danger level first and then the warning level.
            // With a warning level of 75 and a danger level of 90, a value of 80 picks the warning
            // colour and 95 picks the danger colour.
            var backdrop = percent >= traySettings.DangerLevel ? Theme.Danger : percent >= traySettings.WarningLevel ? Theme.Warn : Theme.Accent;
            var bounds = new RectangleF(0, 0, size - 1, size - 1);
            // The rounded corners use a radius of 22% of the icon size.
            using var shape = traySettings.IconRound ? UI.Rounded(bounds, size * 0.22f) : RectanglePath(bounds);

            if (!traySettings.IconTransparent)
                using (var plate = new SolidBrush(backdrop)) g.FillPath(plate, shape);
            if (traySettings.IconBorder)
            {
                // The pen is size/16 pixels wide, with a minimum of 1 pixel.
                using var ring = new Pen(traySettings.IconTransparent ? backdrop : Theme.Background, Math.Max(1f, size / 16f));
                g.DrawPath(ring, shape);
            }

            // Capped at two digits.
            var text = percent >= 100 ? "99" : percent.ToString();
            // The font height is 52% of the icon size, given in pixels so that it does not depend
            // on DPI.
            using var font = new Font("Segoe UI", size * 0.52f, FontStyle.Bold, GraphicsUnit.Pixel);
            using var center = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
            using var ink = new SolidBrush(traySettings.IconTransparent ? backdrop : Theme.Background);
            // The text box is one pixel wider than the icon on each side, which keeps two digits
            // centred without being clipped.
            g.DrawString(text, font, ink, new RectangleF(-1, 0, size + 2, size + 1), center);
        }
        // GetHicon creates a native icon that Icon.FromHandle does not take ownership of. The
        // previous handle is destroyed only after the new icon has been assigned, and the new
        // handle is kept so the next call can free it.
        handle = bitmap.GetHicon();
        tray.Icon = Icon.FromHandle(handle);
        if (trayIconHandle != nint.Zero) DestroyIcon(trayIconHandle);
        trayIconHandle = handle;
    }

    static System.Drawing.Drawing2D.GraphicsPath RectanglePath(RectangleF bounds)
    {
        var path = new System.Drawing.Drawing2D.GraphicsPath();
        path.AddRectangle(bounds);
        return path;
    }

    /// <summary>
    /// Code 1 cleans RAM, code 2 opens Task Manager, and any other value toggles the window.
    /// </summary>
    async void TrayAction(int action)
    {
        switch (action)
        {
            case 1: await CleanRam(cleanRamNow, null, false, "Tray"); break;
            case 2: Launch("taskmgr.exe", null); break;
            default: ToggleWindow(); break;
        }
    }

    void RegisterCleanHotkey()
    {
        if (!IsHandleCreated) return;
        // Any earlier registration is removed first, so choosing a different hotkey replaces the
        // old one rather than adding a second.
        UnregisterHotKey(Handle, HotkeyId);
        hotkeyError = null;
        // The saved index is clamped into the range of HotkeyOptions. An option whose key is
        // Keys.None means no hotkey is registered.
        var (label, modifiers, key) = HotkeyOptions[Math.Clamp(traySettings.Hotkey, 0, HotkeyOptions.Length - 1)];
        if (key == Keys.None) return;
        // If registration fails, the key is usually taken by another application, and a message
        // naming it is stored in hotkeyError.
        if (!RegisterHotKey(Handle, HotkeyId, modifiers | ModNoRepeat, (int)key))
            hotkeyError = L.F("{0} sudah digunakan oleh aplikasi lain. Pilih kekunci lain.", label);
    }

    protected override void WndProc(ref Message m)
    {
        // Only the hotkey with this id starts a clean, and every message still goes on to the base
        // handler.
        if (m.Msg == WmHotkey && m.WParam.ToInt32() == HotkeyId)
            CleanRam(cleanRamNow, null, false, "Kekunci pintas");
        base.WndProc(ref m);
    }

    void RefreshTrayChecks()
    {
        // Only one trigger runs at a time; the untagged "Mati" item is checked
        // while that trigger is off.
        void Mark(ToolStripMenuItem menu, int trigger)
        {
            // For example, with Trigger 1 and Limit 80 active, only "80%" is checked under
            // trayAbove, while the untagged "Mati" item is checked under trayEvery.
            var active = traySettings.AutoClean && traySettings.Trigger == trigger;
            foreach (var item in menu.DropDownItems.OfType<ToolStripMenuItem>())
            {
                if (item.Tag is not int limit) { item.Checked = !active; continue; }
                item.Checked = active && limit == traySettings.Limit;
            }
        }
        foreach (var item in trayAreas.DropDownItems.OfType<ToolStripMenuItem>())
            item.Checked = traySettings.Areas.Contains((MemoryCleanMode)item.Tag!);
        Mark(trayAbove, 1);
        Mark(trayEvery, 2);
    }

    // Toggling the last enabled area is ignored so the cleaner can never be left
    // with nothing to do.
    bool ToggleArea(MemoryCleanMode mode)
    {
        var selected = traySettings.Areas.ToList();
        if (selected.Contains(mode))
        {
            // Returning true tells the caller that the area is still enabled.
            if (selected.Count == 1) return true;
            selected.Remove(mode);
        }
        else
        {
            // A freezing area is enabled only after the user answers Yes, and No is the default
            // button.
            if (Array.IndexOf(MemoryCleaner.Freezing, mode) >= 0 && MessageBox.Show(L.T("Membersihkan \"Senarai standby\" atau \"Senarai halaman diubah suai\" boleh membekukan PC sehingga kira-kira seminit, dan apl akan dibuka lebih perlahan selepas itu.\n\nHidupkan juga?"),
                    StartupTask, MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                return false;
            selected.Add(mode);
        }
        // Filtering AllAreas keeps the saved areas in the order of AllAreas and lists each one
        // only once.
        traySettings.Areas = AllAreas.Where(selected.Contains).ToArray();
        traySettings.Save(TrayFile);
        RefreshTrayChecks();
        RefreshAreaToggles();
        // The return value tells the caller whether the mode is enabled after the toggle.
        return selected.Contains(mode);
    }

    void LogClean(string source, double before, double after, CleanResult result, MemoryCleanMode[] areas)
    {
        // The line is tab-separated and holds the time, source, RAM use before and after as
        // percentages, the amount freed and the areas cleaned, with failures appended. Any I/O
        // error is swallowed so that logging never breaks a clean.
        try
        {
            var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}\t{source}\tRAM {before:P0} -> {after:P0}\t{Cleaner.Size(result.Freed)}\t{string.Join(", ", areas.Select(MemoryCleaner.Label))}" +
                       (result.Failed.Count > 0 ? "\tGAGAL: " + string.Join("; ", result.Failed) : "");
            Directory.CreateDirectory(folder);
            File.AppendAllText(Path.Combine(folder, "ram-log.txt"), line + Environment.NewLine);
        }
        catch { }
    }

    void SetAutoClean(int trigger, int limit)
    {
        // A limit of 0 turns this trigger's auto-clean off, leaving another active trigger on, but
        // keeps the previous trigger and limit, so turning it back on restores them.
        traySettings.AutoClean = limit > 0 || traySettings.AutoClean && traySettings.Trigger != trigger;
        // For example, SetAutoClean(2, 0) leaves AutoClean on while trigger 1 is active, but turns
        // it off while trigger 2 is active.
        if (limit > 0)
        {
            traySettings.Trigger = trigger;
            traySettings.Limit = limit;
        }
        traySettings.Save(TrayFile);
        lastPurge = Environment.TickCount64;
        ApplyAutoCleanToPage();
        RefreshTrayChecks();
    }

    // Pull the saved preferences into the RAM page so both entry points show
    // the same state.
    void ApplyAutoCleanToPage()
    {
        // autoRam is null until the RAM page has been built, and in that case nothing is applied.
        if (autoRam is null) return;
        // applyingTray is raised while the controls are set from code, and the finally block
        // lowers it again even if a setter throws.
        applyingTray = true;
        try
        {
            // The saved values are clamped so that an out-of-range value in tray.json cannot throw
            // when it is assigned to the combo box or the numeric control.
            ramTrigger.SelectedIndex = Math.Clamp(traySettings.Trigger, 0, 2);
            autoRamLimit.Value = Math.Clamp(traySettings.Limit, (int)autoRamLimit.Minimum, (int)autoRamLimit.Maximum);
            autoRam.On = traySettings.AutoClean;
        }
        finally { applyingTray = false; }
    }

    // Saves the page's auto-clean settings to the tray preferences.
    void SyncAutoCleanFromPage()
    {
        // The RAM page controls must already exist before this method runs.
        traySettings.AutoClean = autoRam.On;
        traySettings.Trigger = ramTrigger.SelectedIndex;
        traySettings.Limit = (int)autoRamLimit.Value;
        traySettings.Save(TrayFile);
    }

    void ToggleWindow()
    {
        // A window that is visible but minimized is restored rather than hidden.
        if (Visible && WindowState != FormWindowState.Minimized) Hide();
        else ShowWindow();
    }

    internal void ShowWindow()
    {
        // The window is shown, restored if minimized, put back in the taskbar, made fully opaque
        // and then activated.
        Show();
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        ShowInTaskbar = true;
        Opacity = 1;
        Activate();
    }
}
