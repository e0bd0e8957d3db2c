/*
 * Builds the Windows Forms pages for the BIOS tab, the last gaming session's lag report and the
 * ping and crash diagnostics, as part of the dashboard form. Each long-running probe (hardware
 * checks, ping tests, crash log scan, lag sampling) runs through Task.Run or Task.WhenAll. The
 * probe's results are then written back, after an await, into labels and list panels held as
 * shared fields (checkList, checkStatus, lagSummary, lagList, pingList, crashList and the like).
 * The lag monitor is driven by LagTick: it samples while the booster is active and writes its
 * report to lag-report.json when the mode ends. BuildLagCard reads that same file back from the
 * app folder.
 */
namespace SelteVik;

internal sealed partial class Dashboard : Form
{
    private Control BuildBios()
    {
        // UI.Page hands back the outer page and the inner panel that the cards are stacked into,
        // so every card below goes into content and the page is what gets returned.
        var (page, content) = UI.Page();

        var info = UI.Card("Maklumat BIOS & Sistem", null, "\uE950");
        foreach (var (labelText, valueText) in HardwareChecks.BiosInfo())
        {
            info.Controls.Add(InfoRow(labelText, valueText));
        }

        content.Controls.Add(info);

        var checks = UI.Card("Semakan Prestasi Perkakasan", "Windows tidak boleh mengubah tetapan BIOS, tetapi boleh mengesan kesannya. Semakan ini menunjukkan apa yang menghalang PC anda daripada prestasi penuh, dan tetapan BIOS yang perlu diubah.", "\uE9D9");
        var run = UI.Button("Semak semula");
        // The button is passed in so RunChecks can disable it while a scan runs; the same handler
        // serves the automatic first scan further down.
        run.Click += async (_, _) => await RunChecks(run);
        checks.Controls.Add(checkList);
        checks.Controls.Add(UI.Row(run));
        checks.Controls.Add(checkStatus);
        content.Controls.Add(checks);

        var bios = UI.Card("Masuk BIOS / UEFI", "Restart PC terus ke skrin tetapan BIOS tanpa perlu menekan F2/DEL semasa boot. Simpan kerja anda dahulu.", "\uE945");
        var enter = UI.Button("Restart ke BIOS sekarang", primary: true);
        enter.Click += async (_, _) =>
        {
            // The default button is No (Button2), so pressing Enter dismisses the dialog rather
            // than restarting the PC.
            var confirm = MessageBox.Show(this, L.T("PC akan restart dalam 5 saat dan terus masuk ke tetapan BIOS/UEFI.\nSimpan semua kerja anda dahulu. Teruskan?"), L.T("Masuk BIOS"), MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
            if (confirm != DialogResult.Yes)
            {
                return;
            }

            // The premium check runs only after the user confirms, so declining never triggers
            // verification.
            if (!await VerifyPremiumAsync())
            {
                return;
            }

            try
            {
                // The shutdown.exe switches are /r to restart, /fw to boot into firmware setup and
                // /t 5 for a five-second delay. Any failure from Shell.Run lands in the catch and
                // is shown to the user instead of escaping the async handler.
                Shell.Run(["shutdown.exe", "/r", "/fw", "/t", "5"], timeoutMs: 120000);
            }
            catch (Exception exception)
            {
                MessageBox.Show(this, L.T("Windows tidak dapat restart ke BIOS (mungkin PC menggunakan BIOS Legacy, bukan UEFI).") + "\n\n" + exception.Message, L.T("Masuk BIOS"));
            }
        };
        bios.Controls.Add(UI.Row(enter));

        bios.Controls.Add(UI.Label("Tetapan BIOS yang biasanya menaikkan prestasi gaming:", 10.5f, Theme.Ink, true, true));
        foreach (var (title, detail) in BiosGuide)
        {
            bios.Controls.Add(GuideRow(title, detail));
        }

        bios.Controls.Add(UI.Label("Nama menu berbeza mengikut pengeluar. Jika tidak pasti, jangan ubah tetapan voltan atau overclock CPU.", 9f, Theme.Warn, wrap: true));
        content.Controls.Add(bios);
        // checksLoaded is set only after HardwareChecks.Run succeeds. If premium verification is
        // refused or the scan throws, the flag stays false and the next time the page becomes
        // visible the scan is tried again.
        page.VisibleChanged += async (_, _) =>
        {
            // Only run the scan the first time, or when the user asks for it.
            if (page.Visible && !checksLoaded)
            {
                await RunChecks(run);
            }
        };
        return page;
    }

    /// <summary>Two-column "label: value" row for the BIOS information card.</summary>
    private static TableLayoutPanel InfoRow(string label, string value)
    {
        // Column 0 is fixed at 150 pixels for the label and column 1 takes the remaining width, so
        // long values wrap instead of pushing the label.
        var row = new TableLayoutPanel { ColumnCount = 2, AutoSize = true, Dock = DockStyle.Top, BackColor = Color.Transparent, Margin = new Padding(0, 4, 0, 0) };
        row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150));
        row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        row.Controls.Add(UI.Label(label, 10, Theme.Muted, true, true), 0, 0);
        row.Controls.Add(UI.Label(value, 10, Theme.Ink, wrap: true), 1, 0);
        return row;
    }

    /// <summary>Two-line BIOS guide entry: a bold title over a muted detail/explanation.</summary>
    private static TableLayoutPanel GuideRow(string title, string detail)
    {
        var stack = UI.Stack(0);
        stack.Margin = new Padding(0, 6, 0, 0);
        // Only the title passes through L.T here; the detail text is added as given.
        var name = UI.Label("•  " + L.T(title), 10, Theme.Accent, true, true);
        name.Margin = Padding.Empty;
        stack.Controls.Add(name);
        var description = UI.Label(detail, 9.5f, Theme.Muted, wrap: true);
        // The 16-pixel left margin lines the detail up under the title text, past the bullet.
        description.Margin = new Padding(16, 0, 0, 0);
        stack.Controls.Add(description);
        return stack;
    }

    private async Task RunChecks(Button button)
    {
        // Verification happens before the button is disabled, so a refused check leaves the button
        // usable.
        if (!await VerifyPremiumAsync())
        {
            return;
        }

        button.Enabled = false;
        checkStatus.Text = L.T("Menyemak perkakasan…");
        try
        {
            var results = await Task.Run(HardwareChecks.Run);
            checksLoaded = true;
            // SuspendLayout and ResumeLayout bracket the clear-and-refill so the list is laid out
            // once rather than once per added row.
            checkList.SuspendLayout();
            checkList.Controls.Clear();
            foreach (var check in results)
            {
                checkList.Controls.Add(CheckRow(check));
            }

            checkList.ResumeLayout();
            UI.Wrap(checkList);

            // Only explicit failures count; unknown results (Ok null) do not. For example, results
            // of true, false, null and false give two issues.
            var issues = results.Count(c => c.Ok == false);
            checkStatus.Text = issues == 0 ? L.T("Tiada masalah prestasi perkakasan dikesan.") : L.F("{0} perkara boleh diperbaiki untuk prestasi lebih baik.", issues);
        }
        catch (Exception exception)
        {
            checkStatus.Text = exception.Message;
        }
        finally
        {
            button.Enabled = true;
        }
    }

    /// <summary>A check row: status mark, title, detail, and the BIOS fix when a check found one.</summary>
    private static CardPanel CheckRow(HardwareCheck check)
    {
        // Ok is tri-state: true gives an accent tick, false a warning mark, and null (could not be
        // determined) a muted question mark.
        var (mark, color) = check.Ok switch
        {
            true => ("✓", Theme.Accent),
            false => ("⚠", Theme.Warn),
            null => ("?", Theme.Muted),
        };
        var row = new CardPanel
        {
            ColumnCount = 2,
            Dock = DockStyle.Top,
            BackColor = Theme.Row,
            Radius = 10,
            Padding = new Padding(14, 10, 14, 10),
            Margin = new Padding(0, 6, 0, 2),
            Glow = check.Ok == false ? Theme.Warn : null,
        };
        row.ColumnStyles.Clear();
        // A fixed 34-pixel column holds the mark and the text stack fills the rest.
        row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 34));
        row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        row.Controls.Add(UI.Label(mark, 14, color, bold: true), 0, 0);
        var text = UI.Stack(0);
        var title = UI.Label(check.Title, 10.5f, Theme.Ink, true, true);
        title.Margin = Padding.Empty;
        text.Controls.Add(title);
        text.Controls.Add(UI.Label(check.Detail, 9.5f, Theme.Muted, wrap: true));
        // The BIOS fix is shown only for a failed check, even when a passing check carries one.
        if (check.BiosFix != null && check.Ok == false)
        {
            text.Controls.Add(UI.Label(L.F("Dalam BIOS: {0}", L.T(check.BiosFix)), 9.5f, Theme.Accent, wrap: true));
        }

        row.Controls.Add(text, 1, 0);
        return row;
    }

    private async void RecoverGameMode()
    {
        // StateFile is set before recovery so RecoverPreviousSession reads the saved game-mode
        // state from the app folder.
        booster.StateFile = Path.Combine(folder, "gamemode-state.json");
        try
        {
            // Nothing to recover.
            var message = await Task.Run(booster.RecoverPreviousSession);
            if (message == null)
            {
                return;
            }

            gameStatus.Text = message;
            if (traySettings.Notify)
            {
                // The balloon tip is shown for 4000 ms and only when tray notifications are
                // enabled.
                tray.ShowBalloonTip(4000, StartupTask, message, ToolTipIcon.Info);
            }
        }
        catch
        {
            // Gaming optimisation is best-effort: a recovery failing at launch is not
            // worth interrupting startup for.
        }
    }
    private string LagFile => Path.Combine(folder, "lag-report.json");

    /// <summary>Premium card with the last gaming session's lag report.</summary>
    private CardPanel BuildLagCard()
    {
        var card = UI.Card("Laporan Sesi Terakhir", "Semasa Mod Game aktif, SelteVik merekod apl latar yang merampas CPU daripada game. Selepas Mod Game dihentikan, penyebab utama dan cara membaikinya dipaparkan di sini.", "\uE9D9");
        card.Controls.Add(lagSummary);
        card.Controls.Add(lagList);
        // The report saved by LagTick is loaded when the card is built; a null result makes
        // ShowLagReport show the "no session yet" text.
        ShowLagReport(LagMonitor.Load(LagFile));
        return card;
    }

    private async void LagTick()
    {
        // The method acts on every third call, for example when the counter reaches 3, 6 or 9.
        // lagBusy stops a new tick from starting while an earlier one is still awaiting its
        // background work.
        if (++lagTick % 3 != 0 || lagBusy)
        {
            return;
        }

        lagBusy = true;
        try
        {
            if (booster.Active)
            {
                // Profiles are reloaded on each acting tick. Game names are the executable file
                // names without extension, matched case-insensitively, and are passed to Sample so
                // the game itself can be told apart from background apps.
                var games = profiles.Load().Select(p => Path.GetFileNameWithoutExtension(p.Exe)).ToHashSet(StringComparer.OrdinalIgnoreCase);
                await Task.Run(() =>
                {
                    // The first acting tick while the booster is active starts the monitor; later
                    // ticks take samples.
                    if (lagMonitor.Running)
                    {
                        lagMonitor.Sample(games);
                    }
                    else
                    {
                        lagMonitor.Start();
                    }
                });
                return;
            }

            // Mode ended: finalise and persist the report once, then stop until next session.
            if (lagMonitor.Running)
            {
                var report = lagMonitor.Stop();
                // Reports with fewer than two samples are dropped without saving or display. A
                // failed save is swallowed, but the report is still shown for this run.
                if (report.Samples >= 2)
                {
                    try
                    {
                        LagMonitor.Save(LagFile, report);
                    }
                    catch
                    {
                    }

                    ShowLagReport(report);
                }
            }
        }
        catch
        {
            // Lag analysis is advisory; never let it touch the optimiser path.
        }
        finally
        {
            lagBusy = false;
        }
    }

    private void ShowLagReport(LagReport? report)
    {
        if (report == null)
        {
            lagSummary.Text = L.T("Belum ada sesi. Mulakan Mod Game, bermain sekurang-kurangnya seminit, kemudian hentikan Mod Game.");
            Fill(lagList, Array.Empty<Control>());
            return;
        }

        // Duration is rounded to whole minutes with a floor of 1. For example, 30 seconds gives
        // 0.5, which Math.Round's default to-even rounding turns into 0, and the floor raises it
        // to 1; 150 seconds gives 2.5, which rounds to 2.
        var minutes = Math.Max(1, (int)Math.Round((report.End - report.Start).TotalMinutes));
        // The RAM-over-90% part is appended only when RamPressure is above zero.
        lagSummary.Text = L.F("{0:dd/MM HH:mm} · {1} minit · {2} apl latar mengganggu", report.Start, minutes, report.Culprits.Count)
            + (report.RamPressure > 0 ? " · " + L.F("RAM melebihi 90% sebanyak {0} kali", report.RamPressure) : "");
        if (report.Culprits.Count == 0)
        {
            Fill(lagList, new[] { UI.Label("✓ Tiada apl latar yang merampas CPU semasa sesi ini.", 10f, Theme.Accent, true, true) });
            return;
        }

        // Each culprit row shows spike count, peak and average CPU as percentages, peak memory
        // formatted by Cleaner.Size, and LagMonitor's advice on a second line.
        Fill(lagList, report.Culprits.Select(c => ListRow(c.Name,
            L.F("{0} lonjakan · puncak CPU {1:P0} · purata {2:P0} · RAM {3}", c.Spikes, c.PeakCpu, c.AverageCpu, Cleaner.Size(c.PeakMemory)) + "\n" + LagMonitor.Advice(c.Name))));
    }
    private Control BuildDiagnosis()
    {
        var (page, content) = UI.Page();

        var ping = UI.Card("Ujian Ping", "Ukur kependaman, jitter dan packet loss ke router anda, DNS dan pelayan serantau (AWS digunakan oleh banyak game). Ping tinggi ke router bermaksud masalah Wi-Fi/LAN; ping tinggi hanya ke pelayan jauh bermaksud laluan ISP.", "\uE968");
        var runPing = UI.Button("Uji sekarang", primary: true);
        runPing.Click += async (_, _) => await RunPingTest(runPing);
        ping.Controls.Add(UI.Row(runPing));
        ping.Controls.Add(pingStatus);
        ping.Controls.Add(pingList);
        content.Controls.Add(ping);

        var crash = UI.Card("Analisis Crash", "Baca log Windows untuk 14 hari lepas: game yang crash, pemacu GPU yang reset (TDR), skrin biru, PC mati mengejut dan ralat perkakasan (WHEA), berserta cadangan pembaikan.", "\uE7BA");
        var scan = UI.Button("Imbas log Windows");
        scan.Click += async (_, _) => await RunCrashScan(scan);
        // The two shortcuts open Event Viewer (eventvwr.msc) and Reliability Monitor via
        // perfmon.exe.
        crash.Controls.Add(UI.Row(scan, Shortcut("Event Viewer", "eventvwr.msc"), Shortcut("Reliability Monitor", "perfmon.exe")));
        crash.Controls.Add(crashStatus);
        crash.Controls.Add(crashList);
        content.Controls.Add(crash);
        return page;
    }

    private async Task RunPingTest(Button button)
    {
        button.Enabled = false;
        pingStatus.Text = L.T("Menguji… (lebih kurang 10 saat)");
        try
        {
            // All targets are tested concurrently, so the wait is about as long as the slowest
            // target rather than the sum of all of them.
            var results = await Task.WhenAll(PingTester.Targets().Select(t => PingTester.Test(t, 6)));
            // Only targets flagged Tcp that returned an average are eligible for the nearest
            // region; the lowest average wins. The other targets still appear in the list.
            var best = results.Where(r => r.Average != null && r.Target.Tcp).OrderBy(r => r.Average).FirstOrDefault();
            pingStatus.Text = best == null
                ? L.T("Tiada pelayan serantau dapat dihubungi. Semak sambungan internet.")
                : L.F("Wilayah terdekat: {0} ({1:0} ms). Pilih pelayan game di wilayah ini untuk ping terendah.", L.T(best.Target.Name), best.Average);
            Fill(pingList, results.Select(Helpers.PingRow));
        }
        catch (Exception exception)
        {
            pingStatus.Text = exception.Message;
        }
        finally
        {
            button.Enabled = true;
        }
    }

    private async Task RunCrashScan(Button button)
    {
        button.Enabled = false;
        crashStatus.Text = L.T("Membaca log Windows…");
        // events is declared outside the try so the local Count function, which captures it, can
        // use it; Count is called only after the scan has assigned it.
        List<CrashEvent> events;
        try
        {
            events = await Task.Run(() => CrashAnalyzer.Scan(14));
            if (events.Count == 0)
            {
                crashStatus.Text = L.T("✓ Tiada crash, reset GPU, skrin biru atau ralat perkakasan dalam 14 hari lepas.");
                Fill(crashList, Array.Empty<Control>());
                return;
            }

            crashStatus.Text = L.F("14 hari lepas: {0} crash apl · {1} reset GPU · {2} skrin biru · {3} mati mengejut · {4} ralat perkakasan", Count("app"), Count("tdr"), Count("bsod"), Count("power"), Count("whea"));

            // Group repeats so one stubbornly crashing game does not flood the list.
            Fill(crashList, events
                .GroupBy(e => (e.Kind, Name: e.Name.ToLowerInvariant()))
                .OrderByDescending(g => g.Max(e => e.Time))
                .Take(15)
                .Select(g =>
                {
                    // The row's title, time, detail and advice come from the group's first event
                    // in the order CrashAnalyzer.Scan returned them.
                    var latest = g.First();
                    var detail = L.F("{0} kali · terakhir {1:dd/MM HH:mm}", g.Count(), latest.Time) + (latest.Detail.Length > 0 ? " · " + latest.Detail : "");
                    return ListRow(CrashAnalyzer.Title(latest), detail + "\n" + CrashAnalyzer.Advice(latest));
                }));
        }
        catch (Exception exception)
        {
            crashStatus.Text = exception.Message;
        }
        finally
        {
            button.Enabled = true;
        }

        // Counts events whose Kind string equals the given value exactly; it feeds the app, tdr,
        // bsod, power and whea totals in the status line.
        int Count(string kind)
        {
            var count = 0;
            foreach (var item in events)
            {
                if (item.Kind == kind)
                {
                    count++;
                }
            }

            return count;
        }
    }
}
