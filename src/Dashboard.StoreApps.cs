/*
 * Builds the Store apps page, in which three tab buttons switch between three stacked sections: a
 * searchable catalog, an install queue and a section for installed apps. Each listing in
 * StoreLibrary.Listings becomes a card with an "open in Store" button. When an installer is
 * available and the listing is queueable, the card also gets an add-to-queue button that passes
 * the supplied install delegate on to AddStoreQueue. The fields assigned here are state that the
 * other partial Dashboard methods read later, so this method must run before any of them. These
 * include the tab buttons, query, grid, catalogRows, entries, running, start and queueRows.
 */
namespace SelteVik;

sealed partial class Dashboard
{
    Control BuildStoreApps(bool installerAvailable, Func<StoreListing, Task<(StoreInstallState State, int? ExitCode)>> install)
    {
        var (page, body) = UI.Page();
        browseTab = UI.Button("Katalog apl");
        queueTab = UI.Button("Barisan pemasangan");
        installedTab = UI.Button("Apl dipasang");
        body.Controls.Add(UI.Row(browseTab, queueTab, installedTab));
        notice = UI.Label("", 10, Theme.Muted, wrap: true);
        notice.Margin = new Padding(0, 4, 0, 8);
        body.Controls.Add(notice);

        catalog = UI.Stack();
        var progress = UI.Card("Barisan pemasangan", "Semak terma Microsoft Store sebelum memilih Setuju dan pasang. WinGet memasang apl dalam senarai satu per satu.", "\uEDA2");
        var removal = UI.Stack();
        // The order of this array matches the indices 0, 1 and 2 that the tab buttons pass to
        // ShowStoreSection.
        sections = [catalog, progress, removal];
        body.Controls.AddRange(sections);

        query = new TextBox { PlaceholderText = L.T("Cari dalam katalog apl"), AccessibleName = L.T("Cari dalam katalog apl") };
        var search = UI.Button("Cari di Store");
        catalog.Controls.Add(UI.Row(new Field(query, 270, "\uE721"), search));
        grid = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Top, WrapContents = true, Margin = new Padding(0, 9, 0, 0) };
        catalog.Controls.Add(grid);
        catalogRows = [];
        noResults = UI.Label("Tiada apl sepadan dalam katalog.", 10, Theme.Muted, wrap: true);
        catalog.Controls.Add(noResults);
        entries = [];
        running = false;
        // catalogRows gets one entry per listing, holding the listing, its card and its queue
        // button, so that later code can reach each card without rebuilding it.
        foreach (var app in StoreLibrary.Listings)
        {
            var card = new CardPanel { Margin = new Padding(0, 0, 10, 10) };
            // The icon column sizes itself to fit, and the text column takes all of the remaining
            // width.
            var row = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 2 };
            row.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            Control glyph = StoreIcon(app);
            glyph.Margin = new Padding(0, 0, 14, 0);
            row.Controls.Add(glyph, 0, 0);
            var text = UI.Stack(0);
            text.Controls.Add(UI.Label(app.Name, 11.5f, Theme.Ink, true, true));
            text.Controls.Add(UI.Label(app.Publisher, 9.5f, Theme.Muted, wrap: true));
            row.Controls.Add(text, 1, 0);
            card.Controls.Add(row);
            var detail = UI.Button("Buka Store");
            detail.Click += (_, _) => UiTasks.Start(OpenStorePage(app));
            Button? queue = null;
            // If no installer is available or the listing cannot be queued, queue stays null and
            // the card shows only the Store button.
            if (installerAvailable && app.Queueable)
            {
                queue = UI.Button("Tambah ke barisan", true);
                queue.Click += (_, _) => AddStoreQueue(app, install);
            }
            // The queue button, when present, is placed before the Store button.
            card.Controls.Add(UI.Row(queue is null ? [detail] : [queue, detail]));
            grid.Controls.Add(card);
            catalogRows.Add((app, card, queue));
        }
        // The grid is refitted whenever the catalog is resized or shown again, because its width
        // may have changed while it was hidden.
        catalog.SizeChanged += (_, _) => FitGrid();
        catalog.VisibleChanged += (_, _) => FitGrid();
        query.TextChanged += (_, _) => FilterCatalog();
        search.Click += (_, _) => OpenSearch(query.Text);

        browseTab.Click += (_, _) => ShowStoreSection(0);
        queueTab.Click += (_, _) => ShowStoreSection(1);
        installedTab.Click += (_, _) => ShowStoreSection(2);

        start = UI.Button("Setuju dan pasang", true);
        start.Click += (_, _) => StartStoreQueue();
        var terms = UI.Button("Terma Microsoft Store");
        var licence = UI.Button("Lesen Microsoft Store");
        terms.Click += (_, _) => Launch("https://go.microsoft.com/fwlink/p/?LinkId=626604", null);
        licence.Click += (_, _) => Launch("https://go.microsoft.com/fwlink/p/?LinkID=788293", null);
        progress.Controls.Add(UI.Row(start, terms, licence));
        queueRows = UI.Stack();
        progress.Controls.Add(queueRows);
        removal.Controls.Add(BuildInstalledStoreApps());
        removal.Controls.Add(BuildBloatCard());
        // The queue is rendered and the catalog is shown before the installed-app scan is started.
        RenderStoreQueue();
        ShowStoreSection(0);
        RefreshInstalledStoreApps();
        return page;
    }
}
