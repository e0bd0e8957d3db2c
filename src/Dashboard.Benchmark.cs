/*
 * Builds the benchmark page and runs the three-part benchmark: single-core CPU, all-core CPU and
 * RAM bandwidth. A run first passes the premium check, then runs the tests on a thread-pool thread
 * and posts each CPU score to its label as soon as it is ready. The finished result is appended to
 * the JSON history file, and the history list is redrawn from that file. The oldest saved run is
 * the baseline, and every other run's change is shown against it.
 */
namespace SelteVik;

partial class Dashboard
{
    /// <summary>
    /// The history is read from and written to this path, so runs persist between sessions.
    /// </summary>
    private string BenchFile => Path.Combine(folder, "benchmark.json");

    /// <summary>
    /// The three score labels and the status and history controls are fields, so RunBenchmark and
    /// ShowBenchHistory can update them after the page is built.
    /// </summary>
    private Control BuildBenchmark()
    {
        var (page, content) = UI.Page();

        var card = UI.Card("Ujian Prestasi", "Ukur kelajuan CPU (satu teras dan semua teras) serta lebar jalur RAM. Jalankan sebelum dan selepas menggunakan tweak untuk melihat perbezaannya. Tutup apl lain dan pastikan laptop dicas untuk keputusan yang konsisten.", "\uE9D9");
        var runButton = UI.Button("▶  Mulakan ujian (±15 saat)", true);
        runButton.Click += async (_, _) => await RunBenchmark(runButton);

        var scores = new TableLayoutPanel { ColumnCount = 3, AutoSize = true, Dock = DockStyle.Top, BackColor = Color.Transparent, Margin = new Padding(0, 10, 0, 6) };
        for (var i = 0; i < 3; i++) scores.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.3f));

        // Column 2 (RAM) gets a GB/s caption, and the two CPU columns get the higher-is-faster
        // caption.
        void Score(int column, string title, Label value)
        {
            var box = new Panel { AutoSize = true, Dock = DockStyle.Fill, Padding = new Padding(0, 0, 12, 0), BackColor = Color.Transparent };
            box.Controls.Add(UI.Label(title, 8.5f, Theme.Muted, true));
            box.Controls.Add(value);
            var unit = UI.Label(L.T(column == 2 ? "GB/s" : "skor lebih besar = lebih pantas"), 9f, Theme.Muted);
            unit.Dock = DockStyle.Bottom;
            box.Controls.Add(unit);
            scores.Controls.Add(box, column, 0);
        }
        Score(0, "CPU SATU TERAS", benchSingle);
        Score(1, "CPU SEMUA TERAS", benchMulti);
        Score(2, "RAM (GB/s)", benchMemory);

        card.Controls.Add(UI.Row(runButton));
        card.Controls.Add(scores);
        card.Controls.Add(benchStatus);
        content.Controls.Add(card);

        var history = UI.Card("Sejarah", "Peratus dibandingkan dengan ujian pertama anda (asas).", "\uE9D9");
        var clear = UI.Button("Padam sejarah");
        clear.Click += (_, _) =>
        {
            if (MessageBox.Show(this, L.T("Padam semua keputusan ujian?"), L.T("Sejarah"), MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            // Saving an empty list wipes the baseline as well, so the next run becomes the new
            // first entry.
            Benchmark.Save(BenchFile, []);
            ShowBenchHistory();
        };
        history.Controls.Add(benchHistory);
        history.Controls.Add(UI.Row(clear));
        content.Controls.Add(history);

        content.Controls.Add(BuildFrameBenchmark());

        // Fills the history from the file as the page is built, before any run.
        ShowBenchHistory();
        return page;
    }

    private async Task RunBenchmark(Button button)
    {
        // The premium check comes before the button is disabled, so a refused check leaves the
        // page untouched.
        if (!await VerifyPremiumAsync()) return;
        button.Enabled = false;
        // Counter of operations in progress; the finally block decrements it even when a test
        // throws.
        working++;
        try
        {
            benchSingle.Text = benchMulti.Text = benchMemory.Text = "…";
            var result = await Task.Run(() =>
            {
                SetBenchStatus("Menguji CPU satu teras…");
                var single = Benchmark.CpuSingle();
                // The lambda runs off the UI thread, so each label change is posted back with
                // BeginInvoke.
                BeginInvoke(() => benchSingle.Text = $"{single:N0}");
                SetBenchStatus("Menguji CPU semua teras…");
                var multi = Benchmark.CpuMulti();
                BeginInvoke(() => benchMulti.Text = $"{multi:N0}");
                SetBenchStatus("Menguji RAM…");
                var mem = Benchmark.Memory();
                return new BenchResult(DateTime.Now, single, multi, mem, "");
            });
            GC.Collect();
            // After the await the code is back on the UI thread, so the RAM label is set directly.
            benchMemory.Text = $"{result.MemoryGBs:0.0}";
            var history = Benchmark.History(BenchFile);
            // New runs go at the end of the list, which keeps the first entry as the baseline.
            history.Add(result);
            Benchmark.Save(BenchFile, history);
            benchStatus.Text = L.F("Selesai pada {0:HH:mm}. Skor lebih tinggi = lebih laju.", result.Date);
            ShowBenchHistory();
        }
        catch (Exception ex) { benchStatus.Text = ex.Message; }
        finally { working--; button.Enabled = true; }
    }

    private void ShowBenchHistory()
    {
        var history = Benchmark.History(BenchFile);
        // With no history, first is the default value. Its fields are never read, because the
        // Select has no rows to project.
        var first = history.FirstOrDefault();
        // Reversed so the newest run is listed at the top; FormatChange compares each score with
        // the baseline's.
        Fill(benchHistory, history.AsEnumerable().Reverse().Select(r => ListRow(
            r.Date.ToString("dd/MM/yyyy HH:mm") + (r == first ? "  · " + L.T("asas") : ""),
            L.F("Satu teras {0:N0}{1}  ·  Semua teras {2:N0}{3}  ·  RAM {4:0.0} GB/s{5}",
                r.Single, FormatChange(r.Single, first.Single), r.Multi, FormatChange(r.Multi, first.Multi), r.MemoryGBs, FormatChange(r.MemoryGBs, first.MemoryGBs)))));
        // Added after Fill, so it only appears when the file holds no runs.
        if (history.Count == 0) benchHistory.Controls.Add(UI.Label("Belum ada keputusan.", 10f, Theme.Muted, italic: true));
    }
}
