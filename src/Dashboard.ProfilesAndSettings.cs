/*
 * Drives the Dashboard's process list, game-profile page, GPU readout, system-information card and
 * settings page, and relaunches the app when settings need it. Slow reads such as the process scan
 * and the GPU query run on thread-pool tasks. Their results are applied back on the UI thread, and
 * the heavyScanning and gpuRead fields stop a second run from starting while one is still in
 * flight. The profile lists are rebuilt from storage each time their page becomes visible and
 * after every add or remove. Theme and language changes go through ApplySetting, which saves the
 * choice and then calls RestartApp. RestartApp restores priority and boost state before starting a
 * new instance at the current page.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Win32;

namespace SelteVik;

/// <summary>Dashboard utama: kiri status dan pilihan, kanan papan pemuka.</summary>
internal sealed partial class Dashboard : Form
{
    /// <summary>
    /// Declared async void so it can be called straight from timers or buttons; failures are caught
    /// here because no caller can observe them.
    /// </summary>
    async void RefreshHeavy()
    {
        // The flag is only read and written on the UI thread, since WinForms resumes the await
        // there, so this check is enough to stop overlapping scans.
        if (heavyScanning) return;
        heavyScanning = true;
        List<HeavyProcess> top;
        try
        {
            // The scan runs on a thread-pool thread so the form stays responsive while processes
            // are queried.
            top = await Task.Run(() => watch.Top(8));
        }
        catch (Exception ex)
        {
            // On failure the existing rows stay as they were and only the status text changes.
            heavyStatus.Text = ex.Message;
            return;
        }
        finally
        {
            // Cleared in finally so a scan that throws does not block every later refresh.
            heavyScanning = false;
        }

        // Jika senarai proses tidak berubah, kemas kini nilainya sahaja.
        if (heavyList.Controls.Count == top.Count &&
            heavyList.Controls.Cast<Control>().Select(c => c.Tag as string).SequenceEqual(top.Select(p => p.Id.ToString())))
        {
            // Fast path: each row's Tag holds its process id as text, and the ids must match in
            // the same order. Rows tagged "412","88" with top ids 412, 88 only get new text. If
            // the order is 88, 412, the rows are rebuilt. Updating in place keeps the buttons and
            // avoids flicker.
            for (var i = 0; i < top.Count; i++)
            {
                var row = (TableLayoutPanel)heavyList.Controls[i];
                // The null-forgiving reads depend on the layout built below, where column 1 holds
                // memory and column 2 holds CPU.
                row.GetControlFromPosition(1, 0)!.Text = Cleaner.Size(top[i].Memory);
                // P0 formats a fraction as a whole percentage, so 0.237 shows as about 24%.
                row.GetControlFromPosition(2, 0)!.Text = $"CPU {top[i].Cpu:P0}";
            }
            return;
        }

        // Layout is suspended while every old row is disposed and new ones are added. Disposing
        // index 0 removes it from the collection, so the loop ends when the list is empty.
        heavyList.SuspendLayout();
        while (heavyList.Controls.Count > 0) heavyList.Controls[0].Dispose();
        foreach (var process in top)
        {
            // Column 0 takes the remaining width, memory and CPU get fixed 110 and 80 pixel
            // columns, and the two buttons size to fit. The Tag set here is what the fast path
            // above compares.
            var row = new CardPanel
            {
                ColumnCount = 5, Dock = DockStyle.Top, BackColor = Theme.Row,
                Radius = 10, Padding = new Padding(14, 6, 6, 6), Margin = new Padding(0, 4, 0, 2),
                Tag = process.Id.ToString(),
            };
            row.ColumnStyles.Clear();
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 110));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 80));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            var name = UI.Label(process.Name, 10.5f, Theme.Ink, true);
            name.Anchor = AnchorStyles.Left;
            var size = UI.Label(Cleaner.Size(process.Memory), 10, Theme.Accent2, true);
            size.Anchor = AnchorStyles.Left;
            var cpu = UI.Label($"CPU {process.Cpu:P0}", 10, Theme.Muted);
            cpu.Anchor = AnchorStyles.Left;
            var lower = UI.Button("Turunkan", false);
            // The handlers capture this snapshot, and the target is looked up again by id on
            // click. A process that has since exited ends up in the catch of the called method.
            lower.Click += (_, _) => SetPriority(process, ProcessPriorityClass.BelowNormal);
            var kill = UI.Button("Tamatkan", false, Theme.Danger);
            kill.Click += (_, _) => EndProcess(process);
            row.Controls.Add(name, 0, 0);
            row.Controls.Add(size, 1, 0);
            row.Controls.Add(cpu, 2, 0);
            row.Controls.Add(lower, 3, 0);
            row.Controls.Add(kill, 4, 0);
            heavyList.Controls.Add(row);
        }
        heavyList.ResumeLayout();
    }

    /// <summary>Tetapkan keutamaan proses yang dipilih dalam senarai.</summary>
    void SetPriority(HeavyProcess target, ProcessPriorityClass priority)
    {
        // GetProcessById throws ArgumentException when no process has that id, and changing
        // priority can raise Win32Exception when access is denied. Both end up in the status
        // label.
        try
        {
            using var process = Process.GetProcessById(target.Id);
            process.PriorityClass = priority;
            heavyStatus.Text = L.F("Prioriti {0} diturunkan ke Below Normal.", target.Name);
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or Win32Exception)
        {
            heavyStatus.Text = ex.Message;
        }
    }

    /// <summary>Tamatkan proses yang dipilih selepas pengesahan.</summary>
    void EndProcess(HeavyProcess target)
    {
        // Button2 is the default, so pressing Enter answers No and nothing is ended by accident.
        if (MessageBox.Show(this, L.F("Tamatkan {0}? Kerja yang belum disimpan dalam apl itu akan hilang.", target.Name),
                L.T("Tamatkan Proses"), MessageBoxButtons.YesNo, MessageBoxIcon.Warning,
                MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            return;
        try
        {
            using var process = Process.GetProcessById(target.Id);
            process.Kill();
            heavyStatus.Text = L.F("{0} ditamatkan.", target.Name);
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or Win32Exception)
        {
            heavyStatus.Text = ex.Message;
        }
        // Runs whether or not the kill succeeded, so the list reflects the current state either
        // way.
        RefreshHeavy();
    }

    /// <summary>
    /// Builds the profiles page from the add card, the library card and the active-profile list.
    /// The shared runningGames, profileStatus and profileList controls are placed into it here.
    /// </summary>
    Control BuildProfiles()
    {
        var (page, stack) = UI.Page();

        var add = UI.Card("Tambah Game", "Setiap profil memberi game anda prioriti CPU dan I/O Tinggi, GPU berprestasi tinggi, dan mematikan Fullscreen Optimizations. Windows menggunakannya secara automatik setiap kali game dibuka (buka semula game jika ia sedang berjalan).", "\uEC4A");
        var browse = UI.Button("＋  Pilih fail .exe game", true);
        browse.Click += async (_, _) =>
        {
            using var dialog = new OpenFileDialog { Filter = L.T("Program (*.exe)|*.exe"), Title = L.T("Pilih fail .exe game") };
            if (dialog.ShowDialog(this) == DialogResult.OK) await AddProfile(dialog.FileName);
        };
        add.Controls.Add(UI.Row(browse));

        add.Controls.Add(UI.Label("Atau pilih game yang sedang berjalan:", 10, Theme.Muted));
        var addRunning = UI.Button("Tambah");
        addRunning.Click += async (_, _) =>
        {
            // Does nothing unless an item is selected. Reading MainModule can throw for processes
            // this one may not inspect, and that message goes to the status label.
            if (runningGames.SelectedItem is ProcessChoice choice)
            {
                try
                {
                    using var process = Process.GetProcessById(choice.Id);
                    await AddProfile(process.MainModule!.FileName!);
                }
                catch (Exception ex) { profileStatus.Text = ex.Message; }
            }
        };
        var reload = UI.Button("Muat semula");
        reload.Click += (_, _) => LoadRunningGames();
        add.Controls.Add(UI.Row(runningGames, addRunning, reload));
        add.Controls.Add(profileStatus);
        stack.Controls.Add(add);

        stack.Controls.Add(BuildLibraryCard());

        var list = UI.Card("Profil Aktif", icon: "\uE713");
        list.Controls.Add(profileList);
        stack.Controls.Add(list);

        Theme.DarkControl(runningGames);
        // Both lists reload each time the page is shown, not once at build time, so they do not go
        // stale between visits.
        page.VisibleChanged += (_, _) => { if (page.Visible) { LoadRunningGames(); LoadProfiles(); } };
        return page;
    }

    /// <summary>
    /// Clears first, so a failed query leaves an empty list with the error shown. Otherwise the
    /// first entry is selected so the add button has a target.
    /// </summary>
    void LoadRunningGames()
    {
        runningGames.Items.Clear();
        try { runningGames.Items.AddRange(PriorityBooster.Candidates().ToArray()); }
        catch (Exception ex) { profileStatus.Text = ex.Message; }
        if (runningGames.Items.Count > 0) runningGames.SelectedIndex = 0;
    }

    async Task AddProfile(string path)
    {
        // The premium check comes first; a false result adds nothing and leaves the list
        // untouched.
        if (!await VerifyPremiumAsync()) return;
        try
        {
            var profile = profiles.Add(path);
            profileStatus.Text = L.F("Profil {0} ditambah. Buka semula game untuk berkesan.", profile.Name);
        }
        catch (Exception ex) { profileStatus.Text = ex.Message; }
        // Reloads whether the add succeeded or threw, so the list always mirrors storage.
        LoadProfiles();
    }

    void LoadProfiles()
    {
        profileList.SuspendLayout();
        // Rebuilt from storage each time; Fill empties the list and disposes the old rows, so
        // nothing is kept from the previous draw.
        Fill(profileList);
        var saved = profiles.Load();
        // The placeholder label only appears when storage holds no profiles; otherwise each
        // profile becomes one row.
        if (saved.Count == 0) profileList.Controls.Add(UI.Label("Belum ada profil. Tambah game anda di atas.", 10, Theme.Muted));
        foreach (var profile in saved)
        {
            var row = new CardPanel { ColumnCount = 2, Dock = DockStyle.Top, BackColor = Theme.Row, Radius = 10, Padding = new Padding(16, 10, 8, 10), Margin = new Padding(0, 6, 0, 2), Glow = Theme.Accent };
            row.ColumnStyles.Clear();
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            var text = UI.Stack(0);
            var name = UI.Label(profile.Name, 11.5f, Theme.Ink, true);
            name.Margin = Padding.Empty;
            text.Controls.Add(name);
            text.Controls.Add(UI.Label(profile.Exe, 9, Theme.Muted));
            text.Controls.Add(UI.Label("✓ CPU Tinggi   ✓ I/O Tinggi   ✓ GPU Prestasi   ✓ FSO Mati", 9, Theme.Accent, true));
            text.Controls.Add(AffinityChoice(profile));
            text.Controls.Add(QosToggle(profile));
            var remove = UI.Button("Buang", false, Theme.Danger);
            remove.Anchor = AnchorStyles.Right;
            remove.Click += (_, _) =>
            {
                try
                {
                    // QoS is switched off while the profile still exists in storage, then the
                    // profile is removed. Any exception from either call skips the rest and is
                    // shown.
                    if (profile.Qos) profiles.SetQos(profile, false);
                    profiles.Remove(profile);
                    profileStatus.Text = L.F("Profil {0} dibuang. Tetapan asal dipulihkan.", profile.Name);
                }
                catch (Exception ex) { profileStatus.Text = ex.Message; }
                // The whole list is rebuilt after a removal, including the row whose button was
                // clicked.
                LoadProfiles();
            };
            row.Controls.Add(text, 0, 0);
            row.Controls.Add(remove, 1, 0);
            profileList.Controls.Add(row);
        }
        profileList.ResumeLayout();
        UI.Wrap(profileList);
    }

    /// <summary>Baca beban dan memori pemproses grafik tanpa menyekat antara muka.</summary>
    async void RefreshGpu()
    {
        // gpuRead also works as an in-flight marker, so a read that is still pending or a form
        // being torn down skips this refresh.
        if (gpuRead != null || Disposing || IsDisposed) return;

        var read = Task.Run(() =>
        {
            // The monitor and total VRAM are created on the first read, on the worker thread.
            // totalVram becomes 0 when no adapter is reported.
            gpuMonitor ??= new GpuMonitor();
            totalVram ??= SystemInfo.Gpus().FirstOrDefault()?.VramBytes ?? 0L;
            return gpuMonitor.Read();
        });
        // Kept so DisposeGpuAsync can wait for this read before disposing the monitor.
        gpuRead = read;
        try
        {
            var (usage, memory) = await read;
            // The form may have closed during the await, so its controls must not be touched then.
            if (Disposing || IsDisposed) return;
            // A null usage shows a dash and an empty meter.
            gpu.Text = usage is { } value ? $"{value:P0}" : "—";
            gpuMeter.Value = usage ?? 0d;
            // 3,221,225,472 bytes used with an 8 GiB total reads "VRAM 3.0 / 8 GB". With a total
            // of 0 it reads "VRAM 3.0 GB", and a null memory clears the line.
            gpuDetail.Text = memory is { } used
                ? $"VRAM {used / (1024.0 * 1024 * 1024):0.0}" +
                    (totalVram > 0 ? $" / {totalVram / (1024.0 * 1024 * 1024):0.#} GB" : " GB")
                : "";
        }
        catch (Exception ex)
        {
            // GPU errors only go to the Perf log and never interrupt the UI.
            Perf.Mark($"GPU: {ex.Message}");
        }
        finally
        {
            gpuRead = null;
        }
    }

    async Task DisposeGpuAsync()
    {
        // Copied locally because RefreshGpu sets the field back to null when it finishes.
        var read = gpuRead;
        if (read != null)
        {
            // The pending read is awaited, and its errors are logged, before the monitor is
            // disposed under it. ConfigureAwait(false) means the dispose may run on a pool thread.
            try { await read.ConfigureAwait(false); }
            catch (Exception ex) { Perf.Mark($"GPU: {ex.Message}"); }
        }
        gpuMonitor?.Dispose();
    }

    /// <summary>Papan maklumat perisian dan perkakasan yang sedang berjalan.</summary>
    CardPanel SystemInfoCard()
    {
        // Line appends a fixed 150-pixel label column with a stretching value column to the card.
        var card = UI.Card("Maklumat Sistem", icon: "\uE950");

        void Line(string label, string value)
        {
            var row = new TableLayoutPanel { ColumnCount = 2, AutoSize = true, Dock = DockStyle.Top, BackColor = Color.Transparent, Margin = new Padding(0, 4, 0, 0) };
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            row.Controls.Add(UI.Label(label, 10, Theme.Muted, true), 0, 0);
            row.Controls.Add(UI.Label(value, 10, Theme.Ink), 1, 0);
            card.Controls.Add(row);
        }

        // A failure partway through keeps the lines already added and adds one error line instead
        // of the rest.
        try
        {
            var (cores, threads) = SystemInfo.CpuCores();
            // CPU hibrid (P + E): kiraan teras sahaja boleh mengelirukan,
            // jadi tandakan jenis teras di sini.
            var hybrid = SystemInfo.EfficiencyClasses().Distinct().Count() > 1 ? L.T(" · hibrid (teras P + E)") : "";
            Line("Pemproses", SystemInfo.CpuName());
            Line("Teras / thread", L.F("{0} teras, {1} thread", cores, threads) + hybrid);
            Line("RAM", $"{SystemMonitor.TotalRamBytes() / (1024.0 * 1024 * 1024):0.0} GB");
            // One line per adapter. VRAM is left out when it is 0 and the driver when it is empty,
            // so 4,294,967,296 bytes shows as "4 GB VRAM".
            foreach (var adapter in SystemInfo.Gpus())
                Line("GPU", adapter.Name +
                    (adapter.VramBytes > 0 ? $" · {adapter.VramBytes / (1024.0 * 1024 * 1024):0.#} GB VRAM" : "") +
                    (adapter.Driver.Length > 0 ? L.F(" · pemacu {0}", adapter.Driver) : ""));
            Line("Windows", SystemInfo.WindowsVersion());
        }
        catch (Exception ex)
        {
            Line("Ralat", ex.Message);
        }
        return card;
    }

    /// <summary>
    /// The shared styling for every settings drop-down on this page and in the sidebar.
    /// </summary>
    static ComboBox SettingChoice(int width) => new FlatComboBox
    {
        DropDownStyle = ComboBoxStyle.DropDownList, FlatStyle = FlatStyle.Flat, Width = width,
        BackColor = Theme.Raised, ForeColor = Theme.Ink, Font = Theme.Text(10),
    };

    /// <summary>Kotak jatuh bawah untuk bahasa; item dipaparkan dalam tulisan asalnya.</summary>
    ComboBox LanguageChoice(int width)
    {
        var box = SettingChoice(width);
        box.AccessibleName = "Language / Bahasa / 语言";
        box.Items.AddRange(L.Languages.Select(l => l.Name).ToArray());
        // If the current code is not in the list, the index is -1 and nothing is shown as
        // selected.
        box.SelectedIndex = Array.FindIndex(L.Languages, l => l.Code == L.Code);
        Theme.DarkControl(box);
        box.SelectionChangeCommitted += (_, _) =>
        {
            // SelectionChangeCommitted fires only on user picks, not when SelectedIndex is set in
            // code, so resetting it below does not retrigger this handler.
            var code = L.Languages[box.SelectedIndex].Code;
            if (code == L.Code) return;
            if (!ApplySetting(() => L.Save(code)))
                // Gagal ditukar: kembalikan kepada bahasa yang masih aktif.
                box.SelectedIndex = Array.FindIndex(L.Languages, l => l.Code == L.Code);
        };
        return box;
    }

    /// <summary>Pemilih bahasa kecil dalam pelapik sidebar.</summary>
    Control BuildLanguagePicker()
    {
        var row = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom, AutoSize = true, BackColor = Theme.Sidebar,
            WrapContents = false, Padding = new Padding(18, 6, 12, 6),
        };
        var icon = UI.Icon("\uE774", 11, Theme.Muted);   // ikon bahasa fon Segoe MDL2
        icon.Margin = new Padding(0, 5, 6, 0);
        var choice = LanguageChoice(160);
        choice.Font = Theme.Text(9.5f);
        row.Controls.Add(icon);
        row.Controls.Add(choice);
        return row;
    }

    Control BuildSettings()
    {
        var (page, stack) = UI.Page();

        var themeCard = UI.Card("Tema", "Pilih rupa SelteVik. \"Ikut sistem\" menggunakan mod apl Windows (Tetapan → Pemperibadian → Warna) dan bertukar secara automatik apabila ia berubah.", "\uE790");
        var theme = SettingChoice(220);
        theme.AccessibleName = L.T("Tema");
        theme.Items.AddRange(ThemeLabels.Select(t => L.T(t)).ToArray());
        // The theme labels are matched to Theme.Modes by position, so both must stay in the same
        // order.
        theme.SelectedIndex = Array.IndexOf(Theme.Modes, Theme.Mode);
        Theme.DarkControl(theme);
        themeCard.Controls.Add(UI.Row(theme));
        themeCard.Controls.Add(UI.Label(L.F("Sekarang: {0}", L.T(Theme.Light ? "Cerah" : "Gelap")) +
            (Theme.Mode == "system" ? " · " + L.T("ikut Windows") : ""), 10, Theme.Muted));
        stack.Controls.Add(themeCard);

        var langCard = UI.Card("Bahasa", "Bahasa paparan SelteVik. Juga boleh ditukar di bawah sidebar.", "\uE774");
        langCard.Controls.Add(UI.Row(LanguageChoice(220)));
        stack.Controls.Add(langCard);
        stack.Controls.Add(UI.Label("SelteVik dimulakan semula secara automatik selepas tema atau bahasa ditukar.", 9.5f, Theme.Muted));

        var startCard = UI.Card("Permulaan", icon: "\uF3B1");
        var startupToggle = ToggleRow(startCard, "Mula bersama Windows",
            "SelteVik dibuka sendiri di tray setiap kali anda log masuk ke Windows, tanpa gesaan UAC.", false);
        var startupStatus = UI.Label("Menyemak…", 9.5f, Theme.Muted);
        startCard.Controls.Add(startupStatus);

        // The toggle starts disabled while the status reads as still checking.
        startupToggle.Enabled = false;
        // One SettingsState object holds the form and these controls, and its methods handle the
        // theme, page-visibility, startup and uninstall events.
        var settings = new SettingsState { owner = this, theme = theme, startupToggle = startupToggle, startupStatus = startupStatus, page = page };
        theme.SelectionChangeCommitted += settings.ThemeChanged;
        page.VisibleChanged += settings.PageVisibleChanged;
        startupToggle.Click += settings.StartupChanged;
        stack.Controls.Add(startCard);

        stack.Controls.Add(BuildUpdateSettings());

        var managementCard = UI.Card("Pengurusan aplikasi", icon: "\uE74D");
        var uninstall = UI.Button("Nyahpasang SelteVik", false, Theme.Danger);
        uninstall.Click += settings.UninstallClick;
        managementCard.Controls.Add(UI.Row(uninstall));
        stack.Controls.Add(managementCard);

        return page;
    }

    /// <summary>Simpan tema atau bahasa lalu mulakan semula apl supaya borang baharu
    /// dibina dengan tetapan itu. Ditolak selagi tindakan lain sedang berjalan.</summary>
    bool ApplySetting(Action save)
    {
        // Refuses while other work is running and returns false so callers can put their control
        // back to the active value.
        if (working > 0 || busy)
        {
            MessageBox.Show(this, L.T("Tunggu sehingga tindakan semasa selesai."), Text);
            return false;
        }
        try
        {
            save();
            // RestartApp closes this form, so true means the new instance has been launched.
            RestartApp();
            return true;
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, Text);
            return false;
        }
    }

    /// <summary>Dengar peristiwa warna Windows dan ikut secara serta-merta.</summary>
    void WatchSystemTheme()
    {
        // Only system mode listens; a manually chosen theme ignores Windows changes.
        if (Theme.Mode != "system") return;     // pilihan manual: jangan ganggu
        // Declared before assignment so the lambda can unsubscribe itself.
        UserPreferenceChangedEventHandler? handler = null;
        handler = (_, e) =>
        {
            // Reacts only to General preference changes where the Windows light setting now
            // differs from the theme in use.
            if (e.Category != UserPreferenceCategory.General || Theme.SystemLight() == Theme.Light) return;
            // BeginInvoke moves the restart onto the UI thread, since this event is not raised on
            // the form's own thread.
            BeginInvoke(new Action(() =>
            {
                // While busy or already closing, the change is skipped but the handler stays
                // subscribed, so a later change can still restart.
                if (working > 0 || busy || allowClose) return;
                SystemEvents.UserPreferenceChanged -= handler;
                RestartApp();
            }));
        };
        SystemEvents.UserPreferenceChanged += handler;
        // SystemEvents is static, so without this the handler would keep the closed form
        // reachable.
        FormClosed += (_, _) => SystemEvents.UserPreferenceChanged -= handler;
    }

    /// <summary>Pulihkan keadaan Boost lalu mulakan semula apl.</summary>
    void RestartApp()
    {
        // Priority and boost changes are undone before the new instance starts, so none of this
        // instance's settings stay active after it exits.
        priority.RestoreAll();
        if (booster.Active) booster.Stop();
        StopGameModeExtras();

        // Buka semula pada halaman yang sama, terus ke tray jika tetingkap tersembunyi.
        var args = "--restarted --page=" + currentPage + (Visible ? "" : " --tray");
        // The new process is not waited on; only its handle is released.
        using var process = Process.Start(new ProcessStartInfo(Application.ExecutablePath) { UseShellExecute = false, Arguments = args });
        // Set before Close. The same flag also makes the theme watcher ignore changes while the
        // form shuts down.
        allowClose = true;
        Close();
    }
}
