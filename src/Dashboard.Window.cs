/*
 * Builds the main window as a sidebar layout: a topbar with the page title, usage capsule and
 * search box, a left navigation strip, and a host panel that shows one page view at a time. The
 * constructor registers every page through AddPage. Most pages are lazy: an empty placeholder
 * panel sits in the host and its builder waits in pendingPages until EnsurePage swaps in the real
 * view. StartDashboard must be called after construction; it starts the 2-second timer and loads
 * power, tweak and process state. The timer tick then drives metrics, the tray icon, RAM,
 * affinity, game and lag checks, but only while the account check passes.
 */
using System.ComponentModel;
using System.Drawing.Drawing2D;
using System.Text.Json;
using Microsoft.Win32;

namespace SelteVik;

/// <summary>
/// Dashboard berbentuk sidebar: navigasi di kiri, isi bertukar di sebelah kanan.
/// Topbar memaparkan tajuk halaman dan pemantauan yang sentiasa nampak.
/// </summary>
internal sealed partial class Dashboard : Form
{
    // ---- Keadaan sesi & data ----

    private readonly PowerSession session;
    private readonly TweakEngine engine;
    private readonly string folder;
    private readonly JalroliaAccount account;

    internal bool UninstallRequested { get; private set; }

    internal event Action<Dashboard>? WizardFinished;

    /// <summary>
    /// Static, so a found update and the checked flag are shared by every Dashboard instance in the
    /// process and survive the window being recreated.
    /// </summary>
    private static UpdateInfo? pendingUpdate;
    private static bool updateChecked;
    /// <summary>
    /// checkingUpdate stops the tick from starting a second update check while one is in flight;
    /// nextUpdateCheck is an Environment.TickCount64 deadline that starts at zero, so the tick's
    /// deadline test passes until it is moved forward.
    /// </summary>
    private bool checkingUpdate;
    private long nextUpdateCheck;
    /// <summary>
    /// The first account deadline is set one AccountRefreshInterval after construction rather than
    /// at zero.
    /// </summary>
    private long nextAccountCheck = Environment.TickCount64 + AccountRefreshInterval;
    private readonly Label membershipStatus = UI.Label("", 12f, Theme.Accent, bold: true, ellipsis: true);
    private readonly Label membershipNotice = UI.Label("", 10f, Theme.Muted, ellipsis: true);
    private readonly Button refreshMembership = UI.Button("Semak status pelan");
    // Pengurusan aplikasi permulaan
    private readonly TableLayoutPanel startupList = UI.Stack();
    private readonly Label startupStatus = UI.Label("", 10f, Theme.Muted, ellipsis: true);
    // Pengagihan IRQ untuk input/peranti.
    private readonly TableLayoutPanel irqList = UI.Stack();
    private readonly Label irqStatus = UI.Label("", 10f, Theme.Muted, ellipsis: true);
    // Peranti & pemacu Windows tidak perlu
    private readonly TableLayoutPanel unneededList = UI.Stack();
    private readonly Label unneededStatus = UI.Label("", 10f, Theme.Muted, ellipsis: true);
    private readonly Label ghostStatus = UI.Label("", 10f, Theme.Muted, ellipsis: true);
    private readonly TableLayoutPanel driverList = UI.Stack();
    private readonly Label driverStatus = UI.Label("", 10f, Theme.Muted, ellipsis: true);
    private List<PnpEntry> ghosts = new();
    private List<DriverPackage> oldDrivers = new();
    // Penanda aras
    private readonly Label benchStatus = UI.Label("", 10f, Theme.Muted, ellipsis: true);
    private readonly Label benchSingle = UI.Label("—", 20f, Theme.Ink, bold: true);
    private readonly Label benchMulti = UI.Label("—", 20f, Theme.Ink, bold: true);
    private readonly Label benchMemory = UI.Label("—", 20f, Theme.Ink, bold: true);
    private readonly TableLayoutPanel benchHistory = UI.Stack();
    // Pelancar sendiri (library)
    private readonly TableLayoutPanel libraryList = UI.Stack();
    private readonly Label libraryStatus = UI.Label("", 10f, Theme.Muted, ellipsis: true);
    private List<InstalledGame> libraryGames = new();
    // Penguncian kekunci Windows ketika main.
    private readonly WinKeyLock winKeyLock = new();
    // Time Resolution
    private readonly Label timerInfo = UI.Label("", 10f, Theme.Ink, ellipsis: true);
    // Hosts blocklist
    private readonly TableLayoutPanel hostsList = UI.Stack();
    private readonly Label hostsStatus = UI.Label("", 10f, Theme.Muted, ellipsis: true);
    private readonly TableLayoutPanel displayList = UI.Stack();
    private readonly Label displayStatus = UI.Label("", 10f, Theme.Muted, ellipsis: true);
    private readonly TableLayoutPanel appOptList = UI.Stack();
    private readonly Label appOptStatus = UI.Label("", 10f, Theme.Muted, ellipsis: true);
    private List<AppTweak> appTweaks = new();
    private readonly CancellationTokenSource updateLifetime = new();
    private readonly TableLayoutPanel checkList = UI.Stack();
    private readonly Label checkStatus = UI.Label("", 10f, Theme.Muted, ellipsis: true);
    // Pemantau lag (diagnosis)
    private readonly LagMonitor lagMonitor = new();
    private readonly TableLayoutPanel lagList = UI.Stack();
    private readonly Label lagSummary = UI.Label("", 10f, Theme.Muted, ellipsis: true);
    private readonly TableLayoutPanel pingList = UI.Stack();
    private readonly Label pingStatus = UI.Label("", 10f, Theme.Muted, ellipsis: true);
    private readonly TableLayoutPanel crashList = UI.Stack();
    private readonly Label crashStatus = UI.Label("", 10f, Theme.Muted, ellipsis: true);
    /// <summary>
    /// Starts as an already-completed task instead of null, so waiting on it before any measurement
    /// has run returns at once.
    /// </summary>
    private Task gameFilterMeasureStop = Task.CompletedTask;
    private readonly GameBooster booster = new();
    private readonly ProcessWatch watch = new();
    private readonly Label gameState = UI.Label("Mod Game tidak aktif", 15f, Theme.Ink, bold: true, ellipsis: true);
    private readonly Label gameStatus = UI.Label("", 10f, Theme.Muted, ellipsis: true);
    private readonly Button gameStart = UI.Button("▶  Mulakan Mod Game", primary: true);
    private readonly Button gameStop = UI.Button("■  Hentikan Mod Game");
    private readonly FlatComboBox ramMethod = RamChoices();
    private readonly FlatComboBox ramTrigger = RamChoices();
    /// <summary>
    /// Limit is in megabytes (see ramUnit), from 256 to 16384 in steps of 256, starting at 1024.
    /// </summary>
    private readonly NumericUpDown autoRamLimit = new()
    {
        Minimum = 256,
        Maximum = 16384,
        Increment = 256,
        Value = 1024,
        Width = 90,
        AccessibleName = L.T("Had pembersihan RAM"),
        BackColor = Theme.Raised,
        ForeColor = Theme.Ink,
        BorderStyle = BorderStyle.FixedSingle,
    };
    private readonly Label ramUnit = UI.Label("MB", 10f, Theme.Muted);
    private readonly Label autoRamStatus = UI.Label("", 10f, Theme.Muted, ellipsis: true);
    private readonly Button cleanRamNow = UI.Button("Bersihkan RAM sekarang");
    /// <summary>
    /// Starts at construction time, not zero, so time since the last purge is counted from when the
    /// window was created.
    /// </summary>
    private long lastPurge = Environment.TickCount64;
    private readonly TableLayoutPanel heavyList = UI.Stack();
    private readonly Label heavyStatus = UI.Label("", 10f, Theme.Muted, ellipsis: true);
    private readonly TableLayoutPanel profileList = UI.Stack();
    private readonly Label profileStatus = UI.Label("", 10f, Theme.Muted, ellipsis: true);
    private readonly GameProfiles profiles;
    private readonly FlatComboBox runningGames = new()
    {
        DropDownStyle = ComboBoxStyle.DropDownList,
        FlatStyle = FlatStyle.Flat,
        Width = 420,
        BackColor = Theme.Raised,
        ForeColor = Theme.Ink,
        Margin = new Padding(0, 8, 10, 4),
    };
    private readonly Label gpu = UI.Label("—", 20f, Theme.Ink, bold: true, ellipsis: true);
    private readonly Meter gpuMeter = new();
    private readonly TableLayoutPanel bloatList = UI.Stack();
    private readonly Label bloatStatus = UI.Label("", 10f, Theme.Muted, ellipsis: true);
    private readonly Label fixStatus = UI.Label("", 10f, Theme.Muted, ellipsis: true);
    private readonly TableLayoutPanel restoreList = UI.Stack();
    private readonly Label restoreStatus = UI.Label("", 10f, Theme.Muted, ellipsis: true, disableMnemonic: true);
    /// <summary>
    /// Each entry pairs a label with a power-setting subgroup alias and setting alias, followed by
    /// two numbers and a unit string shown beside the value.
    /// </summary>
    private readonly EditorField[] editor =
    [
        new("Keadaan pemproses minimum", "SUB_PROCESSOR", "PROCTHROTTLEMIN", 100, 1, "%"),
        new("Keadaan pemproses maksimum", "SUB_PROCESSOR", "PROCTHROTTLEMAX", 100, 1, "%"),
        new("Teras minimum tidak 'parked'", "SUB_PROCESSOR", "CPMINCORES", 100, 1, "%"),
        new("Mod Turbo Boost (0=Mati, 1=Hidup, 2=Agresif)", "SUB_PROCESSOR", "PERFBOOSTMODE", 4, 1, ""),
        new("Tidur selepas (0 = tidak sekali-kali)", "SUB_SLEEP", "STANDBYIDLE", 600, 60, "minit"),
        new("Matikan skrin selepas (0 = tidak)", "SUB_VIDEO", "VIDEOIDLE", 600, 60, "minit"),
        new("Matikan cakera selepas (0 = tidak)", "SUB_DISK", "DISKIDLE", 600, 60, "minit"),
    ];
    private readonly Label editorStatus = UI.Label("", 10f, Theme.Muted, ellipsis: true);
    private readonly SystemMonitor monitor = new();
    private readonly PriorityBooster priority = new();
    /// <summary>
    /// Every tick of this 2000 ms timer runs the handler wired up in the constructor, so "every
    /// third tick" there means about six seconds.
    /// </summary>
    private readonly System.Windows.Forms.Timer timer = new() { Interval = 2000 };
    private readonly Panel host = new() { Dock = DockStyle.Fill, BackColor = Theme.Background };
    private readonly FlowLayoutPanel nav = new()
    {
        Dock = DockStyle.Fill,
        FlowDirection = FlowDirection.TopDown,
        WrapContents = false,
        Padding = new Padding(12, 0, 12, 12),
    };
    private readonly TitleText pageTitle = new();
    private readonly UsageCapsule usage = new();
    private readonly SearchBox searchBox = new() { Controls = { new TextBox { AccessibleName = L.T("Cari tweak") } } };
    /// <summary>
    /// Maps a page key to its nav item, its current view and its title, already translated through
    /// L.T. For lazy pages the view is a placeholder panel until EnsurePage replaces it.
    /// </summary>
    private readonly Dictionary<string, (NavItem nav, Control view, string title)> pages = new();
    private readonly List<TweakCard> cards = new();
    private Dictionary<string, bool> applied = new();
    private readonly HashSet<string> changingTweaks = new();

    private string currentPage = "";
    private readonly Label cpu = UI.Label("—", 20f, Theme.Ink, bold: true, ellipsis: true);
    private readonly Label ram = UI.Label("—", 20f, Theme.Ink, bold: true, ellipsis: true);
    private readonly Label disk = UI.Label("—", 20f, Theme.Ink, bold: true, ellipsis: true);
    private readonly Label cpuDetail = UI.Label("", 9f, Theme.Muted, ellipsis: true);
    private readonly Label ramDetail = UI.Label("", 9f, Theme.Muted, ellipsis: true);
    private readonly Label gpuDetail = UI.Label("", 9f, Theme.Muted, ellipsis: true);
    private readonly Label diskDetail = UI.Label("", 9f, Theme.Muted, ellipsis: true);
    private readonly Label score = UI.Label("—", 26f, Theme.Accent, bold: true, ellipsis: true);
    private readonly Label scoreDetail = UI.Label("Menyemak tweak…", 10f, Theme.Muted, ellipsis: true);
    private readonly Meter scoreMeter = new();
    private readonly Sparkline cpuGraph = new();
    private readonly Gauge gauge = new();
    private readonly Meter cpuMeter = new();
    private readonly Meter ramMeter = new();
    private readonly Meter diskMeter = new();
    private readonly Label ramStatus = UI.Label("", 10f, Theme.Muted, ellipsis: true);
    private readonly Label activePlan = UI.Label("Menyemak…", 11f, Theme.Ink, bold: true, ellipsis: true);
    private readonly Label status = UI.Label("Menyemak pelan kuasa…", 10f, Theme.Muted, ellipsis: true);
    private readonly Button boost = UI.Button("Mulakan Boost", primary: true);
    private readonly Button restore = UI.Button("Pulihkan Sesi");
    private readonly FlatComboBox processes = new()
    {
        DropDownStyle = ComboBoxStyle.DropDownList,
        FlatStyle = FlatStyle.Flat,
        Width = 460,
        BackColor = Theme.Raised,
        ForeColor = Theme.Ink,
        Margin = new Padding(0, 4, 0, 4),
    };
    private readonly Button raise = UI.Button("Prioriti Tinggi");
    private readonly Button reload = UI.Button("Muat Semula Senarai");
    private readonly Label priorityStatus = UI.Label("", 10f, Theme.Muted, ellipsis: true);
    private readonly TableLayoutPanel planList = UI.Stack();
    private readonly Label powerStatus = UI.Label("", 10f, Theme.Muted, ellipsis: true);
    private readonly Label cleanStatus = UI.Label("", 10f, Theme.Muted, ellipsis: true);
    private readonly Label backupStatus = UI.Label("", 10f, Theme.Muted, ellipsis: true);

    /// <summary>
    /// Holds builders that have not run yet; EnsurePage removes each entry the first time its page
    /// is needed, so a builder runs at most once.
    /// </summary>
    private readonly Dictionary<string, Func<Control>> pendingPages = new();

    private readonly ProHint proHint = new();
    private readonly ToolTip proTip = new()
    {
        InitialDelay = 300,
    };
    private readonly List<Action> flowLayouts = new();
    private readonly Dictionary<MemoryCleanMode, ToggleSwitch> areaToggles = new();
    private readonly Label hotkeyStatus = UI.Label("", 9.5f, Theme.Warn, ellipsis: true);
    /// <summary>
    /// Nine value labels and three meters for the memory page, created up front so they exist
    /// before that page is built.
    /// </summary>
    private readonly Label[] memoryValues = Enumerable.Range(0, 9)
        .Select(_ => UI.Label("—", 11f, Theme.Ink, bold: true)).ToArray();
    private readonly Meter[] memoryMeters = [new(), new(), new()];
    private readonly NotifyIcon tray = new() { Text = StartupTask };
    private readonly ContextMenuStrip trayMenu = new();
    private TraySettings traySettings = new();
    private int trayPercent = -1;

    public Dashboard(PowerSession session, TweakEngine engine, string folder, JalroliaAccount account, bool firstLaunch = true)
    {
        Perf.Mark("Dashboard ctor mula");
        this.session = session;
        this.engine = engine;
        this.folder = folder;
        this.account = account;
        // Profiles are kept as profiles.json inside the folder passed in, next to the tray
        // settings read on the following line.
        profiles = new GameProfiles(Path.Combine(folder, "profiles.json"));
        traySettings = TraySettings.Load(TrayFile);

        Text = StartupTask;
        Font = Theme.Text();
        AutoScaleMode = AutoScaleMode.Dpi;
        BackColor = Theme.Background;
        ForeColor = Theme.Ink;
        ClientSize = new Size(1280, 820);
        MinimumSize = new Size(980, 640);
        StartPosition = FormStartPosition.CenterScreen;
        DoubleBuffered = true;
        Icon = Logo.CreateIcon();
        Theme.DarkControl(processes);

        var top = new Panel { Dock = DockStyle.Top, Height = 92, BackColor = Theme.Background };
        // Typing in the search field re-filters the tweak cards; focus changes repaint the search
        // box so it can redraw its focused or unfocused look.
        search.TextChanged += (_, _) => FilterCards();
        search.GotFocus += (_, _) => searchBox.Invalidate();
        search.LostFocus += (_, _) => searchBox.Invalidate();
        top.Controls.AddRange(new Control[] { pageTitle, usage, searchBox });
        // Positions topbar controls by hand on every layout. Example: if the topbar is 1011 px
        // wide, usage is 180 and searchBox is 300, the title gets 1011 − 180 − 300 − 64 = 467 px
        // (never under 100), and the search box's left edge is 1011 − 300 − 28 = 683.
        top.Layout += (_, _) =>
        {
            pageTitle.Width = Math.Max(100, top.ClientSize.Width - usage.Width - searchBox.Width - 64);
            searchBox.Left = top.ClientSize.Width - searchBox.Width - 28;
        };

        // Sidebar kiri: jenama & pautan navigasi.
        searchBox.VisibleChanged += (_, _) => pageTitle.Visible = usage.Visible = !searchBox.Visible;
        var side = new Panel { Dock = DockStyle.Left, Width = 268, BackColor = Theme.Sidebar };

        var brand = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            Height = 92,
            Padding = new Padding(22, 24, 0, 0),
            WrapContents = false,
            BackColor = Theme.Sidebar,
        };
        brand.Controls.Add(new LogoMark());
        var brandText = UI.Stack();
        brandText.AutoSize = true;
        brandText.Dock = DockStyle.None;
        var brandName = UI.Label(StartupTask, 16.5f, Theme.Ink, bold: true);
        brandName.Margin = new Padding(0, 7, 0, 0);
        brandText.Controls.Add(brandName);
        brand.Controls.Add(brandText);

        var sideFooter = UI.Label("●  Mod Administrator", 8.5f, Theme.Ok);
        sideFooter.Dock = DockStyle.Bottom;
        sideFooter.Padding = new Padding(22, 0, 0, 18);

        nav.BackColor = Theme.Sidebar;
        nav.Padding = new Padding(14, 4, 8, 12);
        nav.AutoScroll = true;
        Theme.DarkControl(nav);
        side.Controls.Add(nav);
        side.Controls.Add(brand);
        // The PRO hint in the sidebar jumps straight to the account page.
        proHint.Click += (_, _) => ShowPage("account");
        side.Controls.Add(proHint);
        side.Controls.Add(BuildLanguagePicker());
        side.Controls.Add(sideFooter);
        // Docked controls are laid out from the last added backwards, so side and navSep take the
        // full-height left strip first, then top and the update banner stack along the remaining
        // top edge, and host fills what is left.
        Controls.Add(host);
        Controls.Add(BuildUpdateBanner());
        Controls.Add(top);
        var navSep = new Panel { Dock = DockStyle.Left, Width = 1, BackColor = Theme.Divider };
        Controls.Add(navSep);
        Controls.Add(side);

        // Only home and account are built straight away; every other page passes lazy: true and is
        // built on first view or during idle prebuilding.
        AddPage("home", "\uE80F", "Utama", "Selamat datang", BuildHome);
        AddPage("account", "\uE77B", "Akaun JALROLIA", "Akaun JALROLIA", BuildAccount);
        AddPage("gamemode", "\uE7FC", "Mod Game", "Mod Game", BuildGameMode, lazy: true);
        AddPage("profiles", "\uE71D", "Profil Game", "Profil Game", BuildProfiles, lazy: true);
        AddPage("filters", "\uE790", "Penapis Game", "Penapis Game", BuildGameFilters, lazy: true);
        AddPage("ram", "\uE964", "RAM", "Pembersih RAM", BuildRamPage, lazy: true);
        AddPage("umum", "\uE713", "Tweak Umum", "Tweak Umum", () => TweakPage(Category.Umum, "Tweak sistem umum untuk kurangkan gangguan dan kerja latar."), lazy: true);
        AddPage("prestasi", "\uEC4A", "Prestasi", "Tweak Prestasi", () => TweakPage(Category.Prestasi, "Pengoptimuman sistem untuk responsif dan latensi yang lebih baik."), lazy: true);
        AddPage("cpuram", "\uE950", "CPU & RAM", "Tweak CPU & RAM", () => TweakPage(Category.CpuRam, "Tetapan pemproses dan memori yang memberi kesan terus kepada FPS dan kelancaran game."), lazy: true);
        AddPage("rangkaian", "\uE968", "Rangkaian", "Tweak Rangkaian", () => TweakPage(Category.Rangkaian, "Tetapan rangkaian untuk latensi dan keselamatan."), lazy: true);
        AddPage("gpu", "\uE7F4", "GPU", "Tweak GPU", () => TweakPage(Category.Gpu, "Tetapan grafik Windows untuk game. Berfungsi untuk NVIDIA, AMD dan Intel."), lazy: true);
        AddPage("power", "\uE945", "Power", "Pelan Kuasa", BuildPower, lazy: true);
        AddPage("store", "\uE71D", "Apl Store", "Apl Microsoft Store", () => BuildStoreApps(StoreLibrary.IsAvailable, StoreLibrary.InstallAsync), lazy: true);
        AddPage("startup", "\uF3B1", "Permulaan", "Apl Permulaan", BuildStartup, lazy: true);
        AddPage("devices", "\uE772", "Peranti", "Peranti & Pemacu", BuildDevices, lazy: true);
        AddPage("clean", "\uE74D", "Pembersihan", "Pembersihan Sistem", BuildClean, lazy: true);
        AddPage("bench", "\uE9D9", "Penanda Aras", "Penanda Aras", BuildBenchmark, lazy: true);
        AddPage("diagnose", "\uE9D9", "Diagnosis", "Diagnosis Rangkaian & Crash", BuildDiagnosis, lazy: true);
        AddPage("tools", "\uE90F", "Alat & Backup", "Alat & Backup", BuildTools, lazy: true);
        AddPage("settings", "\uE790", "Tetapan", "Tetapan", BuildSettings, lazy: true);
        AddPage("bios", "\uE770", "BIOS", "BIOS & Perkakasan", BuildBios, lazy: true);
        // The dangerous-tweaks page is added, tinted with the danger colour, only when at least
        // one tweak in the engine appears on Category.Bahaya.
        if (engine.All.Any(s => s.AppearsOn(Category.Bahaya)))
        {
            AddPage("bahaya", "\uE7BA", "Bahaya", "Tweak Berbahaya",
                () => TweakPage(Category.Bahaya, "Uji tweak prestasi lanjutan satu per satu. Kesannya bergantung pada game dan perkakasan.",
                    "Cipta titik pemulihan sebelum bermula. Matikan tweak yang diaktifkan melalui SelteVik untuk memulihkan nilai asal."),
                lazy: true,
                tint: Theme.Danger);
        }

        // Must run after every AddPage call, because it only updates premium pages that already
        // exist in pages.
        UpdateProBadges();

        // Only on first launch: takes the first argument starting with "--page=" and drops those 7
        // characters, so "--page=ram" yields "ram". A key not in pages, or no argument, falls back
        // to "home".
        var requested = firstLaunch ? Environment.GetCommandLineArgs().FirstOrDefault(a => a.StartsWith("--page="))?[7..] : null;
        ShowPage(requested is not null && pages.ContainsKey(requested) ? requested : "home");
        Perf.Mark("semua halaman dibina");
        SetupTray();
        Perf.Mark("SetupTray selesai");

        // The tick does nothing once uninstall has been requested or CheckAccount returns false.
        // An update check starts only if none is running and the deadline has passed.
        timer.Tick += (_, _) =>
        {
            if (UninstallRequested || !CheckAccount()) return;
            if (!checkingUpdate && Environment.TickCount64 >= nextUpdateCheck) CheckForAppUpdateAsync();

            if (Perf.Enabled)
            {
                // The BeginInvoke callback is queued behind the rest of this handler, so its
                // elapsed time covers the whole tick's work; ticks over 30 ms are logged.
                var tickWatch = System.Diagnostics.Stopwatch.StartNew();
                BeginInvoke(() =>
                {
                    if (tickWatch.ElapsedMilliseconds > 30)
                        Perf.Mark($"  tick {currentPage}: {tickWatch.ElapsedMilliseconds} ms");
                });
            }
            RefreshMetrics();
            UpdateTrayIcon(false);
            AutoRamTick();
            AffinityTick();
            AutoGameTick();
            LagTick();
            // Page-specific refreshes run only while the window is visible and that page is
            // current. Because && short-circuits, heavyTick only counts ticks spent on the
            // gamemode page, and the heavy list refreshes on every third of them.
            if (Visible && currentPage == "ram") RefreshRamPage();
            if (Visible && currentPage == "gamemode" && ++heavyTick % 3 == 0) RefreshHeavy();
        };
        FormClosing += CloseDashboard;
        // Cancels and disposes the update token first, then stops the game filter, measurement and
        // overlay before disposing their timers. The two stop tasks are waited on synchronously so
        // they finish before the window is gone.
        FormClosed += (_, _) =>
        {
            updateLifetime.Cancel();
            updateLifetime.Dispose();
            StopGameFilter();
            gameFilterTimer?.Dispose();
            StopGameFilterMeasurement().GetAwaiter().GetResult();
            gameFilterMeasureTimer?.Dispose();
            StopPerformanceOverlay().GetAwaiter().GetResult();
            performanceTimer?.Dispose();
            timer.Dispose();
            DisposeGpuAsync();
            DisposeTray();
        };
    }

    internal void StartDashboard()
    {
        // Reading Handle forces the window handle to exist, which BeginInvoke needs even if the
        // form has not been shown yet.
        _ = Handle;
        BeginInvoke(async () =>
        {
            // The queued work runs later on the UI thread, so it returns early if the form was
            // disposed in the meantime.
            if (IsDisposed || Disposing) return;

            // With --show-tray-menu, the tray menu opens at the cursor after 2.5 s. The
            // continuation runs off the UI thread, so it marshals back with BeginInvoke and skips
            // the call if the menu is already open.
            if (Environment.GetCommandLineArgs().Contains("--show-tray-menu"))
                Task.Delay(2500).ContinueWith(_ => BeginInvoke(() =>
                {
                    if (!trayMenu.Visible) trayMenu.Show(Cursor.Position, ToolStripDropDownDirection.BelowLeft);
                }));

            // Fills the metrics once right away so the first values don't wait two seconds for the
            // first tick.
            RefreshMetrics();
            timer.Start();
            CheckForAppUpdateAsync();
            WatchSystemTheme();
            RecoverGameMode();
            Perf.Mark("Dashboard dimulakan");
            Perf.Flush("sehingga Dashboard dimulakan");

            // Power, tweak-state and process loading run at the same time. Idle prebuilding of
            // lazy pages starts only after all three have finished.
            await Task.WhenAll(Perf.Done("UpdatePower", UpdatePower()), Perf.Done("LoadTweakStates", LoadTweakStates()), Perf.Done("LoadProcesses", LoadProcesses()));
            Perf.Mark("permulaan selesai");
            PrebuildPagesWhenIdle();
        });
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        Perf.Mark("OnHandleCreated");
        base.OnHandleCreated(e);
        // Runs after base.OnHandleCreated because the dark title bar is applied to the native
        // handle, which exists only from that point.
        Perf.Time("DarkTitleBar", () => Theme.DarkTitleBar(Handle));
    }

    protected override void OnLoad(EventArgs e)
    {
        Perf.Mark("OnLoad mula");
        base.OnLoad(e);
        Perf.Mark("OnLoad selesai");
    }

    protected override void OnLayout(LayoutEventArgs e)
    {
        var watch = System.Diagnostics.Stopwatch.StartNew();
        base.OnLayout(e);
        // Only layout passes slower than 20 ms are logged, with the property that triggered them.
        if (watch.ElapsedMilliseconds > 20)
            Perf.Mark($"  Form.OnLayout ({e.AffectedProperty}): {watch.ElapsedMilliseconds} ms");
    }

    private bool shownOnce;

    protected override void OnVisibleChanged(EventArgs e)
    {
        var watch = System.Diagnostics.Stopwatch.StartNew();
        var suspended = new List<Control>();
        // On the first show only, layout is suspended across the visible control tree so showing
        // the window doesn't set off one layout pass per container.
        if (Visible && !shownOnce) Suspend(this, suspended);
        base.OnVisibleChanged(e);
        // Containers are added parent first, so resuming in reverse order resumes children before
        // their parents.
        for (var i = suspended.Count - 1; i >= 0; --i) suspended[i].ResumeLayout(performLayout: true);
        // Suspend always adds the form itself, so the count is above zero on the first show. That
        // sets shownOnce, and a single PerformLayout then lays out the whole window.
        if (suspended.Count > 0) { shownOnce = true; PerformLayout(); }
        Perf.Mark($"  Form.OnVisibleChanged: {watch.ElapsedMilliseconds} ms ({suspended.Count} bekas dijeda)");
        Perf.Flush("semasa paparan");
    }

    /// <summary>
    /// Walks the tree depth-first, suspending a control and then every child that has children of
    /// its own; leaf controls are never suspended. Hidden controls and their subtrees are skipped
    /// unless includeHidden is set, but a Form is always included.
    /// </summary>
    private static void Suspend(Control control, List<Control> suspended, bool includeHidden = false)
    {
        if (!includeHidden && !control.Visible && control is not Form) return;
        control.SuspendLayout();
        suspended.Add(control);
        foreach (Control child in control.Controls)
        {
            if (child.HasChildren) Suspend(child, suspended, includeHidden);
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        // firstPaintLogged makes the first-paint mark fire only once per window.
        if (firstPaintLogged) return;
        firstPaintLogged = true;
        Perf.Mark("lukisan pertama tetingkap");
    }

    private void UpdateProBadges()
    {
        // Every premium page present in pages is locked in the nav when the account is not
        // premium, and its tooltip text changes to match. The sidebar PRO hint shows only for
        // non-premium accounts.
        var pro = account.Premium;
        foreach (var key in PremiumPages)
            if (pages.TryGetValue(key, out var page))
            {
                page.nav.Locked = !pro;
                proTip.SetToolTip(page.nav, L.T(pro ? "Ciri PRO — Pelan JALROLIA anda aktif." : "Ciri PRO — perlukan Pelan JALROLIA. Klik untuk lihat pelan."));
            }
        proHint.Visible = !pro;
    }

    /// <summary>
    /// Creates the nav entry and a hidden view in host for one page. For lazy pages the view is an
    /// empty fill panel and the builder is stored in pendingPages. The title is translated once
    /// here, not on each display.
    /// </summary>
    private void AddPage(string key, string glyph, string label, string title, Func<Control> build, bool lazy = false, Color? tint = null)
    {
        var item = new NavItem(glyph, label, tint);
        // Premium keys get the PRO marker and an accessible description up front; UpdateProBadges
        // then sets whether they are locked.
        if (PremiumPages.Contains(key))
        {
            item.Premium = true;
            item.AccessibleDescription = L.T("Ciri PRO — memerlukan Pelan JALROLIA");
        }
        item.Click += (_, _) => ShowPage(key);
        nav.Controls.Add(item);
        var control = lazy ? new Panel { Dock = DockStyle.Fill } : build();
        if (lazy) pendingPages[key] = build;
        control.Visible = false;
        host.Controls.Add(control);
        pages[key] = (item, control, L.T(title));
        Perf.Mark("halaman " + key + " " + (lazy ? "ditangguh" : "dibina"));
    }

    private void EnsurePage(string key)
    {
        // Remove fails when the page was never lazy or is already built, so repeated calls cost
        // only a dictionary lookup.
        if (!pendingPages.Remove(key, out var build)) return;
        var (item, old, title) = pages[key];
        // The real view is added to host before the placeholder is removed and disposed. The nav
        // item and title are kept, and only the view slot in pages changes.
        var view = Perf.Time("bina halaman " + key, build);
        view.Visible = false;
        host.Controls.Add(view);
        host.Controls.Remove(old);
        old.Dispose();
        pages[key] = (item, view, title);
    }
}
