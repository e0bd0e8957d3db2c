/*
 * Keeps the window alive in the notification area and manages its exit, its start-at-logon task
 * and a frame-timing import card. A user close normally hides the form. The tray exit path sets
 * exitRequested before closing, so the same closing check lets the close through. Start at logon
 * is a scheduled task that is queried and changed by running schtasks.exe on worker threads, with
 * results shown as balloon tips. The rest of the class holds static option tables, formatting
 * helpers, power-setting reads and writes, and small nested data types.
 */
using System.Diagnostics;

namespace SelteVik;

internal sealed partial class Dashboard : Form
{
    /// <summary>
    /// Returns true when it cancelled the close and hid the form, and false to let the close go
    /// ahead. Only a user close with CloseToTray on is held back. exitRequested lets ExitFromTray's
    /// own Close through, because a Close call from code is also reported as UserClosing.
    /// </summary>
    private bool HideToTrayInsteadOfClosing(FormClosingEventArgs e)
    {
        if (exitRequested || e.CloseReason != CloseReason.UserClosing || !traySettings.CloseToTray) return false;
        e.Cancel = true;
        Hide();
        // The hint balloon appears only once, because the flag is saved to TrayFile straight away
        // and stays set across restarts.
        if (!traySettings.TrayHintShown)
        {
            tray.ShowBalloonTip(5_000, L.T("SelteVik masih berjalan"),
                L.T("SelteVik kini di tray. Klik ikon untuk membuka, klik kanan untuk menu atau Keluar."), ToolTipIcon.Info);
            traySettings.TrayHintShown = true;
            traySettings.Save(TrayFile);
        }
        return true;
    }

    private void ExitFromTray()
    {
        // This must be set before Close, or HideToTrayInsteadOfClosing would cancel the close and
        // hide the window again.
        exitRequested = true;
        if (!Visible) ShowWindow();
        Close();
    }

    private void DisposeTray()
    {
        // The icon is hidden before disposal. The native handle is destroyed separately, and only
        // when one was stored, since zero means none.
        tray.Visible = false;
        tray.Dispose();
        if (trayIconHandle != nint.Zero) DestroyIcon(trayIconHandle);
    }

    private static bool StartupEnabled()
    {
        try
        {
            // The query is allowed 10 seconds. The task counts as enabled only if the output names
            // it. Any exception, including a timeout, counts as disabled.
            string output = Shell.Run(new[] { "schtasks.exe", "/Query", "/TN", StartupTask }, timeoutMs: 10_000);
            return output.Contains(StartupTask, StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Exceptions from Shell.Run are not caught here and reach the caller. On create, /F replaces
    /// an existing task with the same name. The task runs at every logon with the highest run level
    /// and passes --tray.
    /// </summary>
    internal static void SetStartup(bool enable)
    {
        if (enable)
            Shell.Run(new[]
            {
                "schtasks.exe", "/Create", "/TN", StartupTask,
                // Quoted executable path followed by the tray switch.
                "/TR", "\"" + Application.ExecutablePath + "\" --tray",
                "/SC", "ONLOGON", "/RL", "HIGHEST", "/F"
            }, timeoutMs: 120_000);
        else
            Shell.Run(new[] { "schtasks.exe", "/Delete", "/TN", StartupTask, "/F" }, timeoutMs: 120_000);
    }

    private async Task ToggleStartup()
    {
        // Both schtasks calls run on the thread pool, so the UI stays responsive. A failed query
        // reads as disabled, so the toggle then tries to create the task.
        bool enabled = await Task.Run(StartupEnabled);
        bool enable = !enabled;
        try
        {
            await Task.Run(() => SetStartup(enable));
            tray.ShowBalloonTip(2_500, StartupTask, L.T(enable ? "SelteVik akan bermula di tray setiap kali anda log masuk." : "SelteVik tidak lagi bermula bersama Windows."), ToolTipIcon.Info);
        }
        catch (Exception ex)
        {
            tray.ShowBalloonTip(4_000, StartupTask, ex.Message, ToolTipIcon.Error);
        }
    }


    private CardPanel BuildFrameBenchmark()
    {
        var card = UI.Card("FPS & Masa Bingkai", "Import rakaman CSV PresentMon untuk melihat purata FPS dan persentil ke-99 masa bingkai mengikut proses dan swap chain.", "\uE9D9");
        var import = UI.Button("Import CSV PresentMon");
        var feedback = UI.Label("", 10, Theme.Muted);
        var list = UI.Stack();
        card.Controls.Add(UI.Row(import));
        card.Controls.Add(feedback);
        card.Controls.Add(list);
        // The dialog call blocks until a file is chosen; every continuation after it runs on the UI thread.
        import.Click += async (_, _) =>
        {
            using var dialog = new OpenFileDialog { Filter = L.T("Rakaman CSV (*.csv)|*.csv") };
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            import.Enabled = false;
            // The working counter rises here and falls in finally, so it stays balanced even when
            // reading the file throws.
            working++;
            feedback.Text = L.T("Menganalisis rakaman…");
            // Calling Fill with no rows clears the previous results before the new analysis
            // starts.
            Fill(list);
            try
            {
                // The dialog is still undisposed here, because its using scope covers the whole
                // handler, including the awaits.
                var results = await Task.Run(() => FrameBenchmark.Read(dialog.FileName));
                // At most 25 rows are shown. For example, 40 swap chains give 25 rows, and the
                // feedback line reports 25 of 40.
                Fill(list, results.Take(25).Select(result => ListRow(
                    result.Application + " · PID " + result.ProcessId,
                    L.F("{0:N1} FPS purata · P99 {1:N2} ms · {2:N0} sampel · Swap chain {3}", result.AverageFps, result.P99Ms, result.Samples, result.SwapChain))));
                feedback.Text = L.F("{0} · {1} daripada {2} swap chain", Path.GetFileName(dialog.FileName), Math.Min(25, results.Count), results.Count);
            }
            catch (Exception failure) { feedback.Text = failure.Message; }
            finally { working--; import.Enabled = true; }
        };
        return card;
    }

    private static readonly HashSet<string> PremiumPages = new() { "profiles", "prestasi", "cpuram", "rangkaian", "gpu", "power", "devices", "bench", "bios", "bahaya" };

    private static readonly (string Title, string Text)[] BiosGuide =
    {
        ("XMP / DOCP / EXPO", "Jalankan RAM pada kelajuan penuhnya. Biasanya kesan terbesar pada desktop."),
        ("Resizable BAR + Above 4G Decoding", "CPU mengakses seluruh VRAM GPU sekali gus. Perlu CSM dimatikan."),
        ("Mod prestasi / Power Limit", "Laptop: pilih mod Performance/Turbo. Desktop: buang had kuasa CPU (PL1/PL2) jika penyejukan mencukupi."),
        ("MUX Switch / Discrete GPU only", "Laptop gaming dengan MUX: sambung skrin terus ke GPU NVIDIA/AMD, +5–15% FPS."),
        ("Profil kipas", "Pilih profil kipas Performance supaya CPU/GPU tidak dihadkan oleh suhu."),
        ("Kemas kini BIOS", "Versi BIOS baharu sering membawa pembaikan prestasi, sokongan ReBAR dan kestabilan RAM."),
    };

    private static readonly (string Name, GameFilterSettings Settings)[] GameFilterPresets =
    {
        ("Semula jadi", new GameFilterSettings(0, 100, 100, 0)),
        ("Warna terang", new GameFilterSettings(1, 108, 128, 0)),
        ("Babak gelap", new GameFilterSettings(9, 100, 106, 0)),
        ("Sinematik", new GameFilterSettings(-2, 111, 91, 11)),
        ("Hitam putih", new GameFilterSettings(0, 105, 0, 0)),
    };

    private static readonly string[] ThemeLabels = { "Ikut sistem", "Gelap", "Cerah" };

    private static readonly (string PackageName, string Label)[] Bloatware =
    {
        ("Microsoft.BingNews", "Microsoft News"), ("Microsoft.BingWeather", "Weather"),
        ("Microsoft.GetHelp", "Get Help"), ("Microsoft.Getstarted", "Tips"),
        ("Microsoft.MicrosoftOfficeHub", "Microsoft 365 (Office Hub)"),
        ("Microsoft.MicrosoftSolitaireCollection", "Solitaire Collection"),
        ("Microsoft.MicrosoftStickyNotes", "Sticky Notes"), ("Microsoft.Microsoft3DViewer", "3D Viewer"),
        ("Microsoft.MixedReality.Portal", "Mixed Reality Portal"), ("Microsoft.People", "People"),
        ("Microsoft.PowerAutomateDesktop", "Power Automate"), ("Microsoft.Todos", "Microsoft To Do"),
        ("Microsoft.WindowsFeedbackHub", "Feedback Hub"), ("Microsoft.WindowsMaps", "Maps"),
        ("Microsoft.WindowsSoundRecorder", "Sound Recorder"), ("Microsoft.ZuneVideo", "Movies & TV"),
        ("Clipchamp.Clipchamp", "Clipchamp"), ("MicrosoftCorporationII.QuickAssist", "Quick Assist"),
        ("Microsoft.YourPhone", "Phone Link"), ("MSTeams", "Microsoft Teams (personal)"),
        ("Microsoft.OutlookForWindows", "Outlook (new)"), ("Microsoft.549981C3F5F10", "Cortana"),
        ("Microsoft.MicrosoftJournal", "Journal"), ("Microsoft.Windows.DevHome", "Dev Home"),
        ("Microsoft.Copilot", "Copilot"), ("MicrosoftWindows.Client.WebExperience", "Widgets"),
    };

    private static readonly int[] AbovePercents = { 50, 60, 70, 75, 80, 85, 90, 95 };
    private static readonly int[] EveryMinutes = { 5, 10, 15, 20, 30, 45, 60, 90, 120 };

    /// <summary>
    /// The modifier values follow the labels: Ctrl is 2, Shift adds 4 (Ctrl + Shift is 6) and Alt
    /// adds 1 (Ctrl + Alt is 3). The first entry, with 0 and Keys.None, stands for no hotkey.
    /// </summary>
    public static readonly (string Label, int Modifiers, Keys Key)[] HotkeyOptions =
    {
        ("Mati", 0, Keys.None),
        ("Ctrl + F1", 2, Keys.F1),
        ("Ctrl + Shift + F1", 6, Keys.F1),
        ("Ctrl + Alt + R", 3, Keys.R),
        ("Ctrl + Shift + M", 6, Keys.M),
        ("Ctrl + Alt + M", 3, Keys.M),
    };

    private static readonly MemoryCleanMode[] AllAreas =
    {
        MemoryCleanMode.WorkingSets,
        MemoryCleanMode.SystemFileCache,
        MemoryCleanMode.ModifiedFileCache,
        MemoryCleanMode.ModifiedList,
        MemoryCleanMode.Standby,
        MemoryCleanMode.LowPriorityStandby,
        MemoryCleanMode.RegistryCache,
        MemoryCleanMode.CombineLists,
    };

    /// <summary>
    /// BeginInvoke moves the update onto the UI thread without waiting, so worker threads can call
    /// this.
    /// </summary>
    private void SetBenchStatus(string text) => BeginInvoke(() => benchStatus.Text = L.T(text));

    internal static string FormatChange(double now, double baseline)
    {
        // Gives the relative change as a signed whole percentage. For example, now 66 against
        // baseline 60 gives " (+10%)", 54 gives " (-10%)", and 60 gives " (0%)". A zero or
        // negative baseline gives an empty string.
        return !(baseline <= 0) ? $" ({now / baseline - 1:+0%;-0%;0%})" : "";
    }
    /// <summary>
    /// A row counts as optimized only when its Tag is the boolean true.
    /// </summary>
    private void UpdateAppOptStatus() => appOptStatus.Text = L.F("{0} tetapan untuk apl yang dipasang · {1} dioptimumkan.",
        appTweaks.Count, appOptList.Controls.OfType<CardPanel>().Count(r => r.Tag is bool and true));

    private static void SetPowerValue(string mode, string group, string setting, int value, string id)
    {
        // The value is written with the invariant culture, so it is always plain digits. Any
        // failure is swallowed, and the setting is left as it was.
        try { PowerSession.RunPowerCfg(mode, id, group, setting, value.ToString(System.Globalization.CultureInfo.InvariantCulture)); }
        catch { }
    }

    private int?[] ReadPowerValues() => editor.Select(field =>
    {
        // The current scheme is queried for each editor field, and the hex numbers that end lines
        // are collected. The second-to-last one is parsed. For example, lines ending 0x00000064
        // and 0x00000032 give 100. Fewer than two matches give null for that field.
        var matches = System.Text.RegularExpressions.Regex.Matches(PowerSession.RunPowerCfg("/qh", "SCHEME_CURRENT", field.Group, field.Setting), @"0x([0-9a-f]+)\s*$", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Multiline);
        return matches.Count < 2 ? null : (int?)int.Parse(matches[^2].Groups[1].Value, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture);
    }).ToArray();

    private void ShowTrayMenuInWindow()
    {
        Activate();
        // The menu opens centred across the client area and 120 pixels down. The trayAbove submenu
        // is opened only when it is set.
        trayMenu.Show(PointToScreen(new Point(ClientSize.Width / 2, 120)));
        trayAbove?.ShowDropDown();
    }

    private sealed record EditorField(string Label, string Group, string Setting, int Max, int Scale, string Unit)
    {
        /// <summary>
        /// Each record instance gets its own input, capped at Max. Minimum keeps the NumericUpDown
        /// default of 0.
        /// </summary>
        public NumericUpDown Input { get; } = new() { Maximum = Max, Width = 90, BackColor = Theme.Raised, ForeColor = Theme.Ink, BorderStyle = BorderStyle.FixedSingle, Margin = new Padding(0, 2, 0, 8) };
    }

    private sealed class StoreQueueItem
    {
        public StoreQueueItem(StoreListing app) => App = app;
        public StoreListing App { get; }
        public StoreInstallState State { get; set; }
        /// <summary>
        /// Stays null until a value is assigned, and State holds its default until then.
        /// </summary>
        public int? Code { get; set; }
    }

    private sealed record StorePackage(string Name, string PackageFamilyName, string Version);
}
