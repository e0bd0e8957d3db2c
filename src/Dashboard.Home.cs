namespace SelteVik;

sealed partial class Dashboard : Form
{
    /// <summary>
    /// The home page, top to bottom: the score panel with its gauge, four resource tiles, the CPU
    /// graph, then the system information card.
    /// </summary>
    Control BuildHome()
    {
        var (page, content) = UI.Page();

        var hero = new HeroPanel { Dock = DockStyle.Top, Padding = new(30, 24, 30, 24), Margin = new(0, 0, 0, 16), Radius = 18f };
        var heroText = UI.Stack(0);
        heroText.Controls.Add(UI.Label("SKOR PENGOPTIMUMAN", 8.5f, Theme.Accent, true, true));
        heroText.Controls.Add(score);
        heroText.Controls.Add(scoreDetail);
        scoreMeter.Dock = DockStyle.Top;
        heroText.Controls.Add(scoreMeter);
        var apply = UI.Button("Guna semua yang disyorkan", true);
        apply.Click += (sender, e) =>
        {
            // Every tweak page is built first, so the recommended settings of pages not yet opened count too.
            foreach (var key in TweakPages) EnsurePage(key);
            ApplyAllRecommendedClick(sender, e);
        };
        var general = UI.Button("Buka Tweak Umum");
        general.Click += OpenGeneralPage;
        var buttons = UI.Row(apply, general);
        buttons.Margin = new(0, 12, 0, 0);
        heroText.Controls.Add(buttons);
        var heroRow = new TableLayoutPanel { ColumnCount = 2, AutoSize = true, Dock = DockStyle.Top, BackColor = Color.Transparent };
        heroRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        // The gauge column sizes to the gauge, and the text column takes all the width left over.
        heroRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        heroRow.Controls.Add(heroText, 0, 0);
        heroRow.Controls.Add(gauge, 1, 0);
        hero.Controls.Add(heroRow);
        content.Controls.Add(hero);

        var tiles = new TableLayoutPanel { ColumnCount = 4, AutoSize = true, Dock = DockStyle.Top, BackColor = Color.Transparent, Margin = new(0, 0, 0, 16) };
        for (var i = 0; i < 4; i++) tiles.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25f));
        void Tile(int column, string title, string glyph, Label value, Label detail, Meter meter)
        {
            var tile = UI.Card(title, null, glyph);
            // Only the first three tiles get a 12-pixel right gap, so the fourth tile ends flush
            // with the page edge.
            tile.Margin = new(0, 0, column < 3 ? 12 : 0, 0);
            meter.Dock = DockStyle.Top;
            tile.Controls.Add(value);
            tile.Controls.Add(meter);
            tile.Controls.Add(detail);
            tiles.Controls.Add(tile, column, 0);
        }
        Tile(0, "CPU", "\uE950", cpu, cpuDetail, cpuMeter);
        Tile(1, "RAM", "\uE964", ram, ramDetail, ramMeter);
        Tile(2, "GPU", "\uE7F4", gpu, gpuDetail, gpuMeter);
        Tile(3, "Cakera", "\uEDA2", disk, diskDetail, diskMeter);
        content.Controls.Add(tiles);

        var activity = UI.Card("Aktiviti CPU", "Beban pemproses sepanjang beberapa minit lepas.", "\uE9D9");
        cpuGraph.Dock = DockStyle.Top;
        activity.Controls.Add(cpuGraph);
        content.Controls.Add(activity);

        content.Controls.Add(SystemInfoCard());
        return page;
    }

    /// <summary>The home score: the share of recommended settings that are on.</summary>
    void UpdateScore()
    {
        var recommended = engine.All.Where(s => s.Tags.HasFlag(Mark.Recommended)).ToList();
        // A recommended setting with no entry in applied counts as off.
        var on = recommended.Count(s => applied.TryGetValue(s.Id, out var state) && state);
        // With no recommended settings the share is 0, not a division by zero. For example, 7 of
        // 10 on gives 0.7, which P0 shows as 70 percent.
        var share = recommended.Count == 0 ? 0 : (double)on / recommended.Count;
        score.Text = $"{share:P0}";
        scoreMeter.Value = share;
        gauge.Value = share;
        scoreDetail.Text = L.F("{0} daripada {1} tweak disyorkan aktif.", on, recommended.Count);
    }
}
