namespace SelteVik;

sealed partial class Dashboard : Form
{
    // Mod Game's switches, made by BuildGameMode and AddGameModeExtras.
    ToggleSwitch optPlan = null!, optApps = null!, optServices = null!, optRam = null!, optLaunchers = null!,
        optEco = null!, optIsolate = null!, optTimer = null!, optWinKey = null!;
    ToggleSwitch? optAuto;

    // Penapis Game: the colour filter or the upscaler (never both) and the frame measurement.
    System.Windows.Forms.Timer? gameFilterTimer;
    System.Windows.Forms.Timer? gameFilterMeasureTimer;
    GameFilterOverlay? gameFilterOverlay;
    GameUpscaler? gameUpscaler;
    PresentMonSession? gameFilterMetrics;

    // Mod Game's performance overlay.
    PerformanceOverlay? performanceOverlay;
    Task? performanceStopping;
    System.Windows.Forms.Timer? performanceTimer;

    CardPanel BuildPerformanceOverlay()
    {
        var card = UI.Card("Paparan Prestasi", "Tunjukkan FPS, CPU, GPU dan RAM di atas game semasa bermain. Pilih tetingkap game dan penjuru paparan.", "\uE9D9");
        var page = new PerformanceDashboardPage
        {
            owner = this,
            card = card,
            status = UI.Label("", 10f, Theme.Muted, false, true),
            targets = new FlatComboBox { Width = 340, AccessibleName = L.T("Tetingkap game") },
            refresh = UI.Button("Muat semula tetingkap"),
            start = UI.Button("Hidupkan paparan", true),
            stop = UI.Button("Matikan paparan"),
            positions = new FlatComboBox { Width = 170, AccessibleName = L.T("Kedudukan paparan") },
            // The overlay follows the game's frames at about 4 redraws a second.
            renderTimer = performanceTimer = new() { Interval = 250 },
        };
        // The order of the corners is OverlayCorner's.
        page.positions.Items.AddRange([L.T("Kiri atas"), L.T("Kanan atas"), L.T("Kiri bawah"), L.T("Kanan bawah")]);
        page.positions.SelectedIndex = 0;
        card.Controls.Add(UI.Row(page.targets, page.refresh));
        card.Controls.Add(UI.Row(UI.Label("Kedudukan", 10f, Theme.Ink, false, false), page.positions));
        card.Controls.Add(UI.Row(page.start, page.stop));
        card.Controls.Add(page.status);
        page.targets.SelectedIndexChanged += page.targets_SelectedIndexChanged;
        page.refresh.Click += page.refresh_Click;
        page.start.Click += page.start_Click;
        page.stop.Click += page.stop_Click;
        page.renderTimer.Tick += page.renderTimer_Tick;
        card.VisibleChanged += page.card_VisibleChanged;
        page.UpdateButtons();
        return card;
    }

    /// <summary>
    /// Stops the overlay. A repeated call returns the stop already running, so callers can
    /// still await it.
    /// </summary>
    Task StopPerformanceOverlay()
    {
        performanceTimer?.Stop();
        if (performanceOverlay is not { } overlay) return performanceStopping ?? Task.CompletedTask;
        performanceOverlay = null;
        // The panel's window goes on this, the UI thread that made it; stopping PresentMon can
        // take a while, so the rest runs on the pool.
        overlay.CloseWindow();
        return performanceStopping = Task.Run(overlay.Dispose);
    }
}
